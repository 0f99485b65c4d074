using System;
using System.Text;

namespace SafeLib.Helpers
{
    /// <summary>
    /// Gives ids for rows and safes: a new Guid written in base32 (A-Z, 2-7) on each call.
    /// </summary>
    public class UniqueIdGenerator
    {
        private const string ALPHABET = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static UniqueIdGenerator Instance { get; } = new UniqueIdGenerator();

        public string GetBase32UniqueId()
        {
            var builder = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (var b in Guid.NewGuid().ToByteArray())
            {
                buffer = (buffer << 8) | b;
                for (bits += 8; bits >= 5; bits -= 5)
                    builder.Append(ALPHABET[(buffer >> (bits - 5)) & 31]);
            }
            if (bits > 0)
                builder.Append(ALPHABET[(buffer << (5 - bits)) & 31]);
            return builder.ToString();
        }
    }
}
