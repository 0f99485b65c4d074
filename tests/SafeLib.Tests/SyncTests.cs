/*
 * Tests the sync states of safes and entries. A safe created with a server uuid and a sync id
 * starts as synced, while a plain local one is new. Adding an entry to a synced safe makes the
 * safe report UPDATE until every entry is set to sync. Other tests cover deleted entries waiting
 * for a synced delete, entries stored from another copy and then merged, and removing a cloud
 * account's link.
 */
using System;
using System.Linq;
using Help;
using SafeLib.Data;
using SafeLib.Database;
using SafeLib.Helpers;
using Xunit;

namespace SafeLib.Tests
{
    public class SyncTests : SafeFolder
    {
        private static IPasswordInformation Add(Safe safe, string title, string category = null)
        {
            // Every field is derived from the title, so the values are predictable: "Mail" gives
            // Mail.example, user-Mail, pw-Mail and "about Mail".
            safe.AddPassword(title, new ApmSecureString(title + ".example"), new ApmSecureString("user-" + title), new Password("pw-" + title), "about " + title, category);
            return safe.Passwords.Single(p => p.Title == title);
        }

        private Safe CreateSyncedSafe(out string serverUuid)
        {
            serverUuid = UniqueIdGenerator.Instance.GetBase32UniqueId();
            // The sync id is a fixed tick count, so the test can check that the safe keeps it
            // exactly as given.
            return CreateSafe("Synced", "master-1", "alice@example.org", serverUuid, 636000000000000000);
        }

        [Fact]
        public void LocalSafeAndItsEntriesAreNew()
        {
            var before = DateTime.UtcNow.Ticks;
            var safe = Open(CreateSafe("Local"));
            var entry = Add(safe, "Mail");

            Assert.Equal(SyncStatusEnum.NEW, safe.SyncStatus.Status);
            Assert.Equal(SyncStatusEnum.NEW, entry.SyncStatus.Status);
            // A new entry's SyncId is stamped in UTC ticks at the time the entry is added.
            Assert.InRange(entry.SyncId, before, DateTime.UtcNow.Ticks);
        }

        [Fact]
        public void SyncedSafeReportsUpdateUntilEveryEntryIsSynced()
        {
            var safe = Open(CreateSyncedSafe(out var serverUuid));
            Assert.Equal(serverUuid, safe.Id);
            Assert.Equal(636000000000000000, safe.SyncId);
            Assert.Equal(SyncStatusEnum.SYNC, safe.SyncStatus.Status);

            var mail = Add(safe, "Mail");
            var bank = Add(safe, "Bank");
            Assert.Equal(SyncStatusEnum.UPDATE, safe.SyncStatus.Status);

            mail.SetStatusToSync();
            bank.SetStatusToSync();
            Assert.Equal(SyncStatusEnum.SYNC, safe.SyncStatus.Status);

            mail.Comment = "changed";
            // Changing one field puts only that entry back to UPDATE, and the safe along with it.
            Assert.Equal(SyncStatusEnum.UPDATE, mail.SyncStatus.Status);
            Assert.Equal(SyncStatusEnum.SYNC, bank.SyncStatus.Status);
            Assert.Equal(SyncStatusEnum.UPDATE, safe.SyncStatus.Status);
        }

        [Fact]
        public void OpeningANewSafeSetsItsEntriesNewAgain()
        {
            var safe = Open(CreateSafe("Local"));
            var entry = Add(safe, "Mail");
            entry.SetStatusToSync();

            // Setting IsOpen again on an already open local safe resets its entries to NEW.
            safe.IsOpen = true;

            Assert.Equal(SyncStatusEnum.NEW, entry.SyncStatus.Status);
        }

        [Fact]
        public void DeletedSyncedEntryIsListedUntilItsDeletionIsSynced()
        {
            var safe = Open(CreateSyncedSafe(out _));
            var synced = Add(safe, "Mail");
            synced.SetStatusToSync();
            var fresh = Add(safe, "Bank");

            synced.Delete();
            fresh.Delete();

            // Only the entry that was synced before deletion is listed; the never-synced entry
            // leaves no pending delete.
            Assert.Equal(new[] { synced.Id }, safe.GetPasswordEntriesWithDeleteSyncState());
            // Marking its deletion as synced takes it off the list.
            safe.SetPasswordSyncStatusToDeleted(synced.Id);
            Assert.Empty(safe.GetPasswordEntriesWithDeleteSyncState());
        }

        [Fact]
        public void EntryWhoseSyncRowIsGoneGetsANewStamp()
        {
            var safe = Open(CreateSafe("Local"));
            var entry = Add(safe, "Mail");
            var other = Add(safe, "Bank");
            // Marks the sync state of a live entry as deleted; the asserts below show the entry
            // then reads back with a fresh stamp and status NEW.
            safe.SetPasswordSyncStatusToDeleted(entry.Id);
            other.SetStatusToSync();

            // before is taken after all the setup, so SyncId passing the range check shows the
            // stamp is made when SyncId is read.
            var before = DateTime.UtcNow.Ticks;
            Assert.InRange(entry.SyncId, before, DateTime.UtcNow.Ticks);
            Assert.Equal(SyncStatusEnum.NEW, entry.SyncStatus.Status);
        }

        [Fact]
        public void EntryFromAnotherCopyIsStoredAndMergedAsGiven()
        {
            var source = Open(CreateSafe("Source"));
            var original = Add(source, "Mail", "Work");
            var changed = Add(source, "Mail2", "Home");
            var target = Open(CreateSafe("Target"));

            // CopiedEntry hands over the source's stored forms, so the target keeps the same ids,
            // sync id and linked user, uri and category items rather than making new ones.
            target.AddPassword(new CopiedEntry(original));

            var copy = target.Passwords.Single();
            Assert.Equal(original.Id, copy.Id);
            Assert.Equal(original.SyncId, copy.SyncId);
            Assert.Equal(original.User.Uuid, copy.User.Uuid);
            Assert.Equal(original.Uri.Uuid, copy.Uri.Uuid);
            Assert.Equal(original.Category.Uuid, copy.Category.Uuid);
            // Read back through the target, the copied stored forms come out as the source's plain
            // values.
            Assert.Equal(new[] { "Mail", "Mail.example", "user-Mail", "pw-Mail", "about Mail", "Work" },
                new[] { copy.Title, copy.Name.ToString(), copy.UserName.ToString(), copy.Password.GetString(), copy.Comment, copy.CategoryName });

            // Merge takes over the other entry's sync id and every field, including the category.
            copy.Merge(new CopiedEntry(changed));

            var merged = target.Passwords.Single();
            Assert.Equal(changed.SyncId, merged.SyncId);
            Assert.Equal(new[] { "Mail2", "Mail2.example", "user-Mail2", "pw-Mail2", "about Mail2", "Home" },
                new[] { merged.Title, merged.Name.ToString(), merged.UserName.ToString(), merged.Password.GetString(), merged.Comment, merged.CategoryName });
        }

        [Fact]
        public void RemovingACloudAccountClearsOnlyItsSafes()
        {
            var mine = CreateSafe("Mine", account: "alice@example.org");
            var theirs = CreateSafe("Theirs", account: "bob@example.org");
            // Setting SYNC here makes the reset to NEW below visible.
            mine.SyncStatus = new SyncStatus(SyncStatusEnum.SYNC);
            Assert.True(mine.IsAddedToCloud);
            Assert.Equal("alice@example.org", mine.CloudUserAccountName);

            // Only safes of the given account lose their link and go back to NEW; the other
            // account's safe keeps its link.
            Manager.RemoveAllCloudAccountAssociations("alice@example.org");

            Assert.False(mine.IsAddedToCloud);
            Assert.Equal(SyncStatusEnum.NEW, mine.SyncStatus.Status);
            Assert.True(theirs.IsAddedToCloud);
            Assert.Equal("bob@example.org", theirs.CloudUserAccountName);
        }

        /// <summary>
        /// What a sync client hands in: an entry of another copy, in its stored (encrypted) form.
        /// </summary>
        private class CopiedEntry : IPasswordInformation
        {
            /// <summary>
            /// Takes the encrypted forms of title, address, comment, password, user name and
            /// category; address and user name are wrapped as ApmSecureStrings marked encrypted.
            /// </summary>
            public CopiedEntry(IPasswordInformation other)
            {
                Title = other.EncryptedTitle;
                Name = new ApmSecureString(other.Uri.EncryptedAddress, true);
                Comment = other.EncryptedComment;
                Password = new Password(other.EncryptedPassword);
                UserName = new ApmSecureString(other.EncryptedUserName, true);
                CategoryName = other.EncryptedCategoryName;
                Id = other.Id;
                SyncId = other.SyncId;
                User = other.User;
                Uri = other.Uri;
                Category = other.Category;
            }

            public event EventHandler ObjectDeleted { add { } remove { } }
            public event EventHandler ObjectUpdated { add { } remove { } }
            public string Title { get; set; }
            public ApmSecureString Name { get; set; }
            public string Comment { get; set; }
            public Password Password { get; set; }
            public ApmSecureString UserName { get; set; }
            public string CategoryName { get; set; }
            public string Id { get; }
            public long SyncId { get; }
            public IUserItem User { get; }
            public IUriItem Uri { get; }
            public ICategoryItem Category { get; }
            public Safe Safe => null;
            /// <summary>
            /// Always reports SYNC, and Safe is null, because the copy belongs to no safe here.
            /// </summary>
            public SyncStatus SyncStatus => new SyncStatus(SyncStatusEnum.SYNC);
            public string EncryptedPassword { get; set; }
            public string EncryptedTitle { get; set; }
            public string EncryptedComment { get; set; }
            /// <summary>
            /// These two always read null; the constructor puts the stored user name and category
            /// into UserName and CategoryName instead.
            /// </summary>
            public string EncryptedUserName => null;
            public string EncryptedCategoryName => null;
            public void Delete() { }
            public void Merge(IPasswordInformation otherPassword) { }
            public void SetStatusToSync() { }
            public void SetStatusToNew() { }
        }
    }
}
