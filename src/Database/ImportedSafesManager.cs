/*
 * Keeps a list of imported safe files in one SettingsKeeper category, one entry per path together
 * with the date it was last seen. Each GetSafes call first stamps every entry whose file still
 * exists with the current time, then removes entries more than 365 days old. An entry therefore
 * expires only after its file has been missing for that long. The returned list is read afresh
 * after these writes and holds only files that exist, as Uris.
 */
using AbSettingsKeeper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SafeLib.Database
{
    class ImportedSafesManager
    {
        private const string CATEGORY = @"IMPORTED_SAFES_CATEGORY";
        private const string KEY_PREFIX = @"IMPORTED_SAFE";
        private readonly SettingsKeeper _sk;
        private readonly TimeSpan _maxAge = new TimeSpan(365, 0, 0, 0); // One year

        public ImportedSafesManager(SettingsKeeper sk)
        {
            _sk = sk;
        }

        public IList<Uri> GetSafes()
        {
            // Get all entries from the settings keeper
            List<SettingEntry> entries = _sk.GetAllEntries(CATEGORY);
            UpdateDateOfEntriesWithExistingFiles(entries);
            RemoveTooOldEntries(entries);

            // Read again from the settings keeper because the entries list used above still holds
            // the removed items.
            return _sk.GetAllEntries(CATEGORY)
                .Select(settingEntry => settingEntry.Value)
                .Where(value => !string.IsNullOrEmpty(value) && File.Exists(value))
                .Select(value => new Uri(value))
                .ToList();
        }

        private void RemoveTooOldEntries(IEnumerable<SettingEntry> entries)
        {
            // Entries without a date are never removed; age is measured against local time, so an
            // entry stamped 366 days ago is dropped while one stamped yesterday stays.
            foreach (var settingEntry in entries
                .Select(settingEntry => new {settingEntry, nullableTime = settingEntry.DateValue})
                .Where(c => c.nullableTime != null)
                .Select(c => new {settingEntry=c.settingEntry, dateTime = c.nullableTime.Value})
                .Select(c => new {settingEntry = c.settingEntry, age = (DateTime.Now - c.dateTime)})
                .Where(c => c.age > _maxAge)
                .Select(c => c.settingEntry))
            {
                _sk.RemoveEntry(settingEntry);
            }
        }

        private void UpdateDateOfEntriesWithExistingFiles(IEnumerable<SettingEntry> entries)
        {
            foreach(var settingEntry in entries
                .Select(settingEntry => new { settingEntry, filePath = settingEntry.Value })
                .Where(c => !string.IsNullOrEmpty(c.filePath))
                .Where(c => File.Exists(c.filePath))
                .Select(c => c.settingEntry))
            {
                settingEntry.DateValue = DateTime.Now;
                _sk.SetEntry(settingEntry);
            }
        }

        public void Add(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            if( !File.Exists(fileName))
            {
                return;
            }

            // Key and stored value differ: the key is trimmed and upper-cased so the same path
            // added in another case maps to the same key, while the value keeps fileName exactly
            // as given.
            string key = GetKey(fileName);

            var entry = new SettingEntry(key, CATEGORY, fileName, DateTime.Now);
            _sk.SetEntry(entry);
        }

        private static string GetKey(string fileName)
        {
            // For example " C:\Safes\a.db " gives "IMPORTED_SAFE:C:\SAFES\A.DB".
            return $@"{KEY_PREFIX}:{fileName.Trim().ToUpper()}";
        }
    }
}
