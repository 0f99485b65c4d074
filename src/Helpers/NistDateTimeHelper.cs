using System;

namespace SafeLib.Helpers
{
    /// <summary>
    /// The time of sync stamps. No time server is asked: the machine's clock, in UTC.
    /// </summary>
    public static class NistDateTimeHelper
    {
        public static DateTime Now => DateTime.UtcNow;
    }
}
