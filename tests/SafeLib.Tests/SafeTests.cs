/*
 * Tests a safe's content and metadata: creating safes, storing, editing and deleting entries, and
 * per-safe flags such as dirty state and sync status. Like the file tests, it builds on SafeFolder
 * for Manager, CreateSafe, Open and CountRows. Several tests reopen a safe from its file with new
 * Safe(safe.SafeFile) to prove that a change reached the disk and did not stay only in memory. One
 * test works below the Safe class, on the database layer through a raw SQLite connection.
 */
using System.Collections.Generic;
using System.Linq;
using Help;
using Log.Exceptions;
using SafeLib.Data;
using SafeLib.Database;
using Xunit;

namespace SafeLib.Tests
{
    public class SafeTests : SafeFolder
    {
        /// <summary>
        /// Wraps the name and user in ApmSecureString and the password in Password; a null user
        /// stays null so the tests can check how a missing user name is read back.
        /// </summary>
        private static void Add(Safe safe, string title, string name, string user, string password, string comment, string category)
        {
            safe.AddPassword(title, new ApmSecureString(name), user == null ? null : new ApmSecureString(user), new Password(password), comment, category);
        }

        [Fact]
        public void CreatedSafeIsListedWithItsMetadata()
        {
            // Counts SafesReloaded events; the finally block removes the handler, so it never
            // outlives this test even when an assertion fails.
            int reloads = 0;
            System.EventHandler<SafeInformationUpdatedEventArgs> count = (s, e) => reloads++;
            Manager.SafesReloaded += count;
            try
            {
                var password = new Password("master-1");
                var id = Manager.CreateNewSafe("Home", 3, password);

                var safe = Manager.GetAllSafeItems().Single(s => s.Id == id);
                Assert.Equal(1, Manager.SafesCount);
                // Creating one safe must raise exactly one reload.
                Assert.Equal(1, reloads);
                Assert.Equal("Home", safe.Name);
                Assert.Equal(3, safe.ImageIndex);
                // The safe keeps the master password's hash value, not the password itself.
                Assert.Equal(password.GetHashValue(), safe.PasswordHash);
                Assert.True(safe.IsSafeFileAvailable);
            }
            finally
            {
                Manager.SafesReloaded -= count;
            }
        }

        [Fact]
        public void CreateNewSafeRefusesMissingPasswordNameOrImage()
        {
            // A null password, an empty name and a negative image index each make CreateNewSafe
            // return null, and none of them leaves a safe behind.
            Assert.Null(Manager.CreateNewSafe("Home", 0, null));
            Assert.Null(Manager.CreateNewSafe("", 0, new Password("master-1")));
            Assert.Null(Manager.CreateNewSafe("Home", -1, new Password("master-1")));
            Assert.Equal(0, Manager.SafesCount);
        }

        [Fact]
        public void EntriesAreStoredAndReadBackDecrypted()
        {
            var safe = Open(CreateSafe("Home"));
            Add(safe, "Mail", "mail.example", "alice", "pw-mail", "work mail", "Work");
            Add(safe, "Bank", "bank.example", "bob", "pw-bank", "savings", null);
            // A null user name is read back as an empty string, while a null category is read back
            // as null.
            Add(safe, "Chat", "chat.example", null, "pw-chat", "", "Work");

            var entries = safe.Passwords.ToDictionary(p => p.Title);
            Assert.Equal(3, entries.Count);
            var mail = entries["Mail"];
            Assert.Equal("mail.example", mail.Name.ToString());
            Assert.Equal("alice", mail.UserName.ToString());
            Assert.Equal("pw-mail", mail.Password.GetString());
            Assert.Equal("work mail", mail.Comment);
            Assert.Equal("Work", mail.CategoryName);
            Assert.Null(entries["Bank"].CategoryName);
            Assert.Equal("", entries["Chat"].UserName.ToString());
            // Categories come from the entries: two entries share Work and Bank has none, so only
            // one category is listed.
            Assert.Equal(new[] { "Work" }, safe.PasswordCategories.Select(c => c.Title));
        }

        [Fact]
        public void EntryChangesAreStoredAndDeleteRemovesItsRows()
        {
            var safe = Open(CreateSafe("Home"));
            Add(safe, "Mail", "mail.example", "alice", "pw-mail", "work mail", "Work");
            Add(safe, "Bank", "bank.example", "bob", "pw-bank", "savings", null);

            var mail = safe.Passwords.Single(p => p.Title == "Mail");
            // Setting the properties is enough to store the change; no save call follows.
            mail.Title = "Post";
            mail.Comment = "private";
            mail.Password = new Password("pw-new");
            mail.UserName = new ApmSecureString("carol");
            mail.Name = new ApmSecureString("post.example");
            mail.CategoryName = "Home";

            // A new Safe over the same file shows what was written to disk, not the cached
            // entries.
            var reloaded = Open(new Safe(safe.SafeFile));
            var post = reloaded.Passwords.Single(p => p.Title == "Post");
            Assert.Equal("private", post.Comment);
            Assert.Equal("pw-new", post.Password.GetString());
            Assert.Equal("carol", post.UserName.ToString());
            Assert.Equal("post.example", post.Name.ToString());
            Assert.Equal("Home", post.CategoryName);
            // The old Work category disappears once no entry uses it.
            Assert.Equal(new[] { "Home" }, reloaded.PasswordCategories.Select(c => c.Title));

            // An empty category name is cleared to null, and the category that is no longer used
            // is removed.
            post.CategoryName = "";
            Assert.Null(post.CategoryName);
            Assert.Empty(reloaded.PasswordCategories);

            post.Delete();
            Assert.Equal(new[] { "Bank" }, reloaded.Passwords.Select(p => p.Title));
            // Counting rows in the file shows that the delete removed the entry's rows from
            // pwdata, user and uri, leaving only Bank's rows.
            Assert.Equal(1, CountRows(safe, "pwdata"));
            Assert.Equal(1, CountRows(safe, "user"));
            Assert.Equal(1, CountRows(safe, "uri"));
            reloaded.Close();
        }

        [Fact]
        public void StoredTitleIsReadBackAndADeletedEntryHasNoFields()
        {
            var safe = Open(CreateSafe("Home"));
            Add(safe, "Mail", "mail.example", "alice", "pw-mail", "work mail", "Work");
            Add(safe, "Bank", "bank.example", "bob", "pw-bank", "savings", null);
            var mail = safe.Passwords.Single(p => p.Title == "Mail");
            var bank = safe.Passwords.Single(p => p.Title == "Bank");

            // Copying one entry's encrypted title into another makes that entry read the other's
            // title, so both entries decrypt with the same safe key.
            mail.EncryptedTitle = bank.EncryptedTitle;
            Assert.Equal("Bank", mail.Title);

            bank.Delete();
            // A deleted entry has no row left, so reading its encrypted comment throws
            // ApmException.
            Assert.Throws<ApmException>(() => bank.EncryptedComment);
        }

        [Fact]
        public void EntriesLoadedWithAWrongPasswordAreReadWithTheRightOne()
        {
            var safe = Open(CreateSafe("Home"));
            Add(safe, "Mail", "mail.example", "alice", "pw-mail", "work mail", "Work");

            // With a wrong password, the entries and categories are still listed and counted.
            // Opening again without the password argument makes their fields readable.
            var other = Open(new Safe(safe.SafeFile), "wrong");
            Assert.Single(other.Passwords);
            Assert.Single(other.PasswordCategories);
            Open(other);

            var mail = other.Passwords.Single();
            Assert.Equal(new[] { "Mail", "mail.example", "alice", "pw-mail", "Work" },
                new[] { mail.Title, mail.Name.ToString(), mail.UserName.ToString(), mail.Password.GetString(), mail.CategoryName });
            Assert.Equal(new[] { "Work" }, other.PasswordCategories.Select(c => c.Title));
            other.Close();
        }

        [Fact]
        public void SafeRowFlushedTwiceIsStoredOnceAndAUserKeepsItsEmail()
        {
            var safe = CreateSafe("Home");
            // The connection is disposed at the end of the using block, after both DbSafe and
            // DbUser have used it.
            using (var connection = SqliteDatabase.CreateConnection(safe.SafeFile))
            {
                var dbSafe = new DbSafe(connection, "Other", 0, new Password("pw"), safe);
                // Flushing the same DbSafe twice must not insert a second row.
                dbSafe.Flush();
                dbSafe.Flush();
                Assert.Equal(2, CountRows(safe, "safe")); // the file's own row and the one added

                var users = new DbUser(connection, null);
                // AddNewUser returns a key, and GetEntry reads back the email it was given under
                // that key.
                Assert.Equal("alice@example.org", users.GetEntry(users.AddNewUser("name", "alice@example.org")).Email);
            }
        }

        [Fact]
        public void RenamedAndReimagedSafeKeepsItAfterReload()
        {
            var safe = CreateSafe("Home");
            safe.Name = "Office";
            safe.ImageIndex = 5;
            // Changing the name or the image marks the safe dirty.
            Assert.True(safe.IsDirty);

            // Clearing the cached list first means the reloaded item is rebuilt from the file, so
            // the name, the image and the dirty flag must all have been stored there.
            Manager.GetAllSafeItems().Clear();
            Manager.ReloadAllSafes();
            var reloaded = Manager.GetAllSafeItems().Single();
            Assert.Equal("Office", reloaded.Name);
            Assert.Equal(5, reloaded.ImageIndex);
            Assert.True(reloaded.IsDirty);
        }

        [Fact]
        public void StatusChangeOfOneSafeMarksOnlyThatSafeDirty()
        {
            var first = CreateSafe("First");
            var second = CreateSafe("Second");

            // Sync status is held per safe: the other safe keeps the NEW status it was created
            // with and stays clean.
            first.SyncStatus = new SyncStatus(SyncStatusEnum.UPDATE);

            Assert.True(first.IsDirty);
            Assert.False(second.IsDirty);
            Assert.Equal(SyncStatusEnum.UPDATE, first.SyncStatus.Status);
            Assert.Equal(SyncStatusEnum.NEW, second.SyncStatus.Status);
        }
    }
}
