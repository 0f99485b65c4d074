/*
 * Tests safe files on disk through the manager: deletion, delete markers, matching by id, moving,
 * export, import and id changes. The class inherits SafeFolder, which supplies Folder, Manager,
 * CreateSafe and Open. Each test also gets a sibling directory as an outside location; the
 * constructor creates it and Dispose removes it after the base cleanup. Most tests call
 * ReloadAllSafes after acting, so the list they check reflects the disk and not the manager's
 * cached items.
 */
using System;
using System.IO;
using System.Linq;
using SafeLib.Data;
using Xunit;

namespace SafeLib.Tests
{
    public class SafeFileTests : SafeFolder
    {
        /// <summary>
        /// A sibling directory named after Folder, used as a place outside the safes folder.
        /// </summary>
        private readonly string _elsewhere;

        public SafeFileTests()
        {
            _elsewhere = Folder + "-elsewhere";
            Directory.CreateDirectory(_elsewhere);
        }

        public override void Dispose()
        {
            base.Dispose();
            Directory.Delete(_elsewhere, true);
        }

        /// <summary>
        /// Returns the names of the listed safes in sorted order, so the assertions don't depend on
        /// listing order.
        /// </summary>
        private string[] ListedNames()
        {
            return Manager.GetAllSafeItems().Select(s => s.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void DeletedSafeLosesItsFileAndLeavesTheList()
        {
            var safe = CreateSafe("Home");
            // A second safe shows that only the targeted safe is removed.
            CreateSafe("Office");
            var path = safe.SafeFile.LocalPath;

            Manager.DeleteSafe(safe);
            Manager.ReloadAllSafes();

            Assert.False(File.Exists(path));
            Assert.Equal(new[] { "Office" }, ListedNames());
        }

        [Fact]
        public void MarkedSafeFileIsDeletedOnReload()
        {
            var path = CreateSafe("Home").SafeFile.LocalPath;
            CreateSafe("Office");
            // An empty file named after the safe path plus ".delete" marks that safe; the reload
            // then deletes both the safe file and the marker.
            File.Create(path + ".delete").Dispose();

            Manager.ReloadAllSafes();

            Assert.False(File.Exists(path));
            Assert.False(File.Exists(path + ".delete"));
            Assert.Equal(new[] { "Office" }, ListedNames());
        }

        [Fact]
        public void SafeWithTheIdOfAFileIsDeleted()
        {
            var safe = CreateSafe("Home");
            CreateSafe("Office");
            var copy = Path.Combine(_elsewhere, "copy.aps");
            // The copy lies outside Folder but carries the same id, so deleting by the copy's id
            // removes the original from the list.
            File.Copy(safe.SafeFile.LocalPath, copy);

            Manager.DeleteSafeWithSameId(copy);
            Manager.ReloadAllSafes();

            Assert.Equal(new[] { "Office" }, ListedNames());
            // A path that doesn't exist raises FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => Manager.DeleteSafeWithSameId(Path.Combine(_elsewhere, "missing.aps")));
        }

        [Fact]
        public void MovedSafesTakeFreeNamesInTheNewFolder()
        {
            var home = CreateSafe("Home");
            var office = CreateSafe("Office");
            // Occupying Home.aps forces the moved Home safe onto the next free name, Home_2.aps,
            // while Office keeps its own name.
            File.WriteAllText(Path.Combine(_elsewhere, "Home.aps"), "taken");

            Manager.MoveSafeFiles(Manager.GetAllSafeItems().ToList(), _elsewhere);
            Manager.ReloadAllSafes();

            // After the move, the safes folder lists nothing. The renamed file still opens with
            // the name Home, so a safe's name comes from its contents and not from its file name.
            Assert.Empty(Manager.GetAllSafeItems());
            Assert.Equal(new[] { "Home.aps", "Home_2.aps", "Office.aps" }, Directory.GetFiles(_elsewhere).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("Home", new Safe(new Uri(Path.Combine(_elsewhere, "Home_2.aps"))).Name);
        }

        [Fact]
        public void ExportedCopyLeavesTheSafeListedAndUsable()
        {
            var safe = CreateSafe("Home");
            var exported = Path.Combine(_elsewhere, "export.aps");

            // True exports a copy: the exported file reads as Home, and the original stays listed
            // and can still be opened and written to.
            Assert.True(Manager.ExportSafe(safe, exported, true));

            Assert.Equal("Home", new Safe(new Uri(exported)).Name);
            var listed = Open(Manager.GetAllSafeItems().Single());
            Assert.Equal("Home", listed.Name);
            listed.AddPassword("Mail", new Help.ApmSecureString("mail.example"), null, new Password("pw"), "", null);
            Assert.Single(listed.Passwords);
        }

        [Fact]
        public void ExportedMoveTakesTheSafeOffTheListAndImportBringsItBack()
        {
            var safe = CreateSafe("Home");
            var exported = Path.Combine(_elsewhere, "export.aps");

            // False moves the file, so the safe leaves the list; importing the export then
            // consumes that file and lists Home again.
            Assert.True(Manager.ExportSafe(safe, exported, false));
            Assert.Empty(Manager.GetAllSafeItems());

            Manager.ImportSafeBackup(exported);

            Assert.False(File.Exists(exported));
            Assert.Equal(new[] { "Home" }, ListedNames());
        }

        [Fact]
        public void ChangedIdMakesACopyADifferentSafe()
        {
            var safe = Open(CreateSafe("Home"));
            safe.AddPassword("Mail", new Help.ApmSecureString("mail.example"), null, new Password("pw"), "", null);
            var copy = Path.Combine(_elsewhere, "copy.aps");
            File.Copy(safe.SafeFile.LocalPath, copy);

            // A byte copy shares the id of the listed safe until ChangeIdOfSafe gives it a new
            // one.
            Assert.True(Manager.IsExistingSafeWithSameId(copy));
            Manager.ChangeIdOfSafe(copy);
            Assert.False(Manager.IsExistingSafeWithSameId(copy));

            // The copy has no sync row under its new id until it is loaded; then it unlocks.
            Manager.ImportSafeBackup(copy);
            // The imported safe is the one whose id differs from the original; it still unlocks
            // and holds the entry that was added before copying.
            var restored = Open(Manager.GetAllSafeItems().Single(s => s.Id != safe.Id));
            Assert.Equal("pw", restored.Passwords.Single().Password.GetString());

            var restoredId = restored.Id;
            // GenerateNewId changes only the id and keeps the name.
            restored.GenerateNewId();
            Assert.NotEqual(restoredId, restored.Id);
            Assert.Equal("Home", restored.Name);
        }
    }
}
