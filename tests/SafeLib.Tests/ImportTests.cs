/*
 * Tests the import helper and the registration of safes that lie outside the safes folder. Backup
 * XML files and a settings file go into a sibling folder, so imported and registered files really
 * are outside; Dispose deletes that folder before the base class deletes its own. ShownMessage
 * replaces the message boxes: its translator throws the message key, so any message ends the
 * import at the point where it would be shown.
 */
using System;
using System.IO;
using System.Linq;
using AbSettingsKeeper;
using Help;
using SafeLib.Data;
using SafeLib.Database;
using SafeLib.Helpers.Import;
using Xunit;

namespace SafeLib.Tests
{
    public class ImportTests : SafeFolder
    {
        private readonly string _elsewhere;

        public ImportTests()
        {
            _elsewhere = Folder + "-elsewhere";
            Directory.CreateDirectory(_elsewhere);
        }

        public override void Dispose()
        {
            Directory.Delete(_elsewhere, true);
            base.Dispose();
        }

        /// <summary>
        /// Gives each message's key back as an exception, so that no message box opens.
        /// </summary>
        private class ShownMessage : Exception, ITranslator
        {
            public ShownMessage(string key = null) : base(key) { }
            /// <summary>
            /// Throwing on the first Translate call hands the test the message key, because Show
            /// translates the key before the title.
            /// </summary>
            public string Translate(string key) { throw new ShownMessage(key); }
        }

        private string Write(string xml)
        {
            var file = Path.Combine(_elsewhere, Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, xml);
            return file;
        }

        private static string[] Read(Safe safe)
        {
            // Each entry becomes Title|Name|UserName|Password|Comment|CategoryName and the list is
            // sorted, so the asserts don't depend on stored order; a null comment or category
            // joins as an empty field.
            return safe.Passwords.Select(p => string.Join("|", p.Title, p.Name, p.UserName, p.Password.GetString(), p.Comment, p.CategoryName))
                .OrderBy(s => s).ToArray();
        }

        private const string KeePass1 = @"<pwlist>
  <pwentry><group>Web</group><title>Mail</title><username>alice</username><url>mail.example</url><password>pw-mail</password><notes>work</notes><uuid>1a</uuid></pwentry>
  <pwentry><group>Bank</group><title>Broken</title><username>bob</username><password>pw</password><notes></notes><uuid>2b</uuid></pwentry>
  <pwentry><group></group><title>Chat</title><username>carol</username><url>chat.example</url><password>pw-chat</password><notes></notes><uuid>3c</uuid></pwentry>
</pwlist>";

        private const string KeePass2 = @"<KeePassFile><Root><Group><Name>General</Name>
  <Entry><UUID>AA==</UUID><String><Key>Title</Key><Value>Mail</Value></String><String><Key>UserName</Key><Value>alice</Value></String>
    <String><Key>Password</Key><Value>pw-mail</Value></String><String><Key>URL</Key><Value>mail.example</Value></String></Entry>
  <Group><Name>Banking</Name>
    <Entry><UUID>AB==</UUID><String><Key>Title</Key><Value>Bank</Value></String><String><Key>Notes</Key><Value>savings</Value></String>
      <String><Key>Password</Key><Value>pw-bank</Value></String></Entry>
  </Group>
</Group></Root></KeePassFile>";

        [Fact]
        public void KeePass1BackupFillsANewSafeAndReportsTheSkippedEntry()
        {
            var master = new Password("master-1");

            // The skip message is thrown out of Import, so the asserts below see the new safe as
            // it stood when that message came.
            var shown = Assert.Throws<ShownMessage>(() => new KeePassImportHelper("ignored").Import(Write(KeePass1), master, new ShownMessage()));

            Assert.Equal("NotAllEntriesImported", shown.Message);
            var safe = Open(Manager.GetAllSafeItems().Single());
            // The created safe's name is a fixed prefix plus today's local date in dd.MM.yyyy
            // form.
            Assert.Equal("KeePassSafe " + DateTime.Now.ToString("dd.MM.yyyy"), safe.Name);
            // The entry with no url is the one left out. The entry with an empty group has an
            // empty category field, and the first entry keeps its group as its category.
            Assert.Equal(new[] { "Chat|chat.example|carol|pw-chat||", "Mail|mail.example|alice|pw-mail|work|Web" }, Read(safe));
        }

        [Fact]
        public void KeePass2BackupFillsAnOpenSafeWithTheNearestGroupAsCategory()
        {
            var safe = Open(CreateSafe("Home"));

            new KeePassImportHelper(safe).Import(Write(KeePass2), new ShownMessage());

            // Each entry takes the name of the group that directly holds it, so the nested one
            // gets Banking, not General; its missing URL and user name come out empty.
            Assert.Equal(new[] { "Bank|||pw-bank|savings|Banking", "Mail|mail.example|alice|pw-mail||General" }, Read(safe));
        }

        [Fact]
        public void BackupWithoutEntriesIsReportedEmpty()
        {
            var safe = Open(CreateSafe("Home"));

            var shown = Assert.Throws<ShownMessage>(() => new KeePassImportHelper(safe).Import(Write("<pwlist/>"), new ShownMessage()));

            Assert.Equal("KeePassFileEmpty", shown.Message);
            Assert.Empty(safe.Passwords);
        }

        [Fact]
        public void RegisteredSafeOutsideTheFolderIsListedAcrossSettingsKeepers()
        {
            var outside = Path.Combine(_elsewhere, "Outside.aps");
            // The safe is created in the safes folder and then moved out, so only its registration
            // can get it listed.
            File.Move(CreateSafe("Outside").SafeFile.LocalPath, outside);
            var settings = Path.Combine(_elsewhere, "settings.xml");
            new ImportedSafesManager(new SettingsKeeper(settings)).Add(outside);

            Manager.SetSettingsKeeper(new SettingsKeeper(settings));
            Assert.Equal(outside, Manager.GetAllSafeItems().Single().SafeFile.LocalPath);

            Manager.SetSettingsKeeper(new SettingsKeeper(settings));
            // Even after the returned list is cleared, ReloadAllSafes lists the outside safe
            // again, by name.
            Manager.GetAllSafeItems().Clear();
            Manager.ReloadAllSafes();
            Assert.Equal("Outside", Manager.GetAllSafeItems().Single().Name);
        }

        [Fact]
        public void RegisteredSafeMissingForOverAYearIsDropped()
        {
            var settings = new SettingsKeeper(Path.Combine(_elsewhere, "settings.xml"));
            var present = Path.Combine(_elsewhere, "present.aps");
            File.WriteAllText(present, "");
            var old = DateTime.Now.AddDays(-400);
            settings.SetEntry(new SettingEntry("IMPORTED_SAFE:PRESENT", "IMPORTED_SAFES_CATEGORY", present, old));
            settings.SetEntry(new SettingEntry("IMPORTED_SAFE:GONE", "IMPORTED_SAFES_CATEGORY", Path.Combine(_elsewhere, "gone.aps"), old));
            settings.SetEntry(new SettingEntry("IMPORTED_SAFE:RECENT", "IMPORTED_SAFES_CATEGORY", Path.Combine(_elsewhere, "recent.aps"), DateTime.Now.AddDays(-300)));

            var listed = new ImportedSafesManager(settings).GetSafes();

            // Only a registration whose file exists is listed; both the old and the recent missing
            // ones are left out.
            Assert.Equal(new[] { present }, listed.Select(u => u.LocalPath));
            var kept = settings.GetAllEntries("IMPORTED_SAFES_CATEGORY");
            // The registration missing for 400 days is removed from the settings, while the one
            // missing for 300 days is kept.
            Assert.Equal(new[] { "IMPORTED_SAFE:PRESENT", "IMPORTED_SAFE:RECENT" }, kept.Select(e => e.Key).OrderBy(k => k));
            // Listing a safe that is present renews its stored date.
            Assert.True(kept.Single(e => e.Key == "IMPORTED_SAFE:PRESENT").DateValue > old);
        }
    }
}
