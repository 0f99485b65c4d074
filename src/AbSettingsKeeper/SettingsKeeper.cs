/*
 * Keeps setting entries in one XML file with no cache. Every read parses the file again, and every
 * change loads all entries, filters them and writes the whole file back. Entries are matched by
 * key alone. A missing file reads as no entries and is created by the first change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AbSettingsKeeper
{
    /// <summary>
    /// Keeps setting entries in an XML file, written again on every change, so that they outlive
    /// the process.
    /// </summary>
    public class SettingsKeeper
    {
        private readonly string _settingsFile;

        public SettingsKeeper(string settingsFile)
        {
            _settingsFile = settingsFile;
        }

        public List<SettingEntry> GetAllEntries(string category)
        {
            return Load().Where(entry => entry.Category == category).ToList();
        }

        /// <summary>
        /// Adds the entry, or replaces the entry with the same key.
        /// </summary>
        public void SetEntry(SettingEntry entry)
        {
            // Every entry with the same key is dropped first, so that key is then held once, and
            // the new entry moves to the end of the file.
            var entries = Load().Where(e => e.Key != entry.Key).ToList();
            entries.Add(entry);
            Save(entries);
        }

        public void RemoveEntry(SettingEntry entry)
        {
            Save(Load().Where(e => e.Key != entry.Key));
        }

        private List<SettingEntry> Load()
        {
            if (!File.Exists(_settingsFile))
                return new List<SettingEntry>();
            // Dates are saved in round-trip "o" form and parsed with RoundtripKind, so an entry's
            // DateTimeKind comes back as it was written.
            return XDocument.Load(_settingsFile).Root.Elements("entry").Select(e => new SettingEntry(
                (string)e.Attribute("key"), (string)e.Attribute("category"), (string)e.Attribute("value"),
                e.Attribute("date") == null ? (DateTime?)null : DateTime.Parse((string)e.Attribute("date"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))).ToList();
        }

        private void Save(IEnumerable<SettingEntry> entries)
        {
            new XDocument(new XElement("settings", entries.Select(entry => new XElement("entry",
                new XAttribute("key", entry.Key), new XAttribute("category", entry.Category), new XAttribute("value", entry.Value ?? ""),
                entry.DateValue == null ? null : new XAttribute("date", entry.DateValue.Value.ToString("o", CultureInfo.InvariantCulture)))))).Save(_settingsFile);
        }
    }
}
