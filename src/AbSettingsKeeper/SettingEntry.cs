using System;

namespace AbSettingsKeeper
{
    /// <summary>
    /// One setting: a value under a unique key, in a category, with an optional date.
    /// </summary>
    public class SettingEntry
    {
        public string Key { get; }
        public string Category { get; }
        public string Value { get; }
        public DateTime? DateValue { get; set; }

        public SettingEntry(string key, string category, string value, DateTime? dateValue)
        {
            Key = key;
            Category = category;
            Value = value;
            DateValue = dateValue;
        }
    }
}
