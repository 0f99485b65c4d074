using System;
using System.Collections.Generic;
using Log.Exceptions;
using Log.Logger;
using SafeLib.Data;
using SafeLib.Helpers;
using System.Data.SQLite;
using Help;
namespace SafeLib.Database
{
    /// <summary>
    /// Password data stored in a safe.
    /// </summary>
    internal class DbPwdata
    {
        private readonly string _safeId;
        private readonly SQLiteConnection _connection;
        private IEnumerable<DbPwdataEntry> _passwords;

        private Password _safePassword;

        /// <summary>
        /// Gets all password entries stored in this safe.
        /// </summary>
        public IEnumerable<DbPwdataEntry> Passwords
        {
            // The entry list is built lazily on first read and cached; any method that adds or
            // deletes rows sets it back to null so the next read queries the table again.
            get { return _passwords ?? (_passwords = QueryEntries()); }
        }

        /// <summary>
        /// Safe for this passwords set.
        /// </summary>
        protected Safe Safe { get; set; }

        /// <summary>
        /// Gets/sets the password sync table for pw_data entries.
        /// </summary>
        public DbPasswordSyncTable SyncTable { internal get; set; }

        protected DbUser UsersTable { private get; set; }

        public DbCategoryTable DbCategoriesTable { internal get; set; }

        public DbUriTable DbUrisTable { private get; set; }

        /// <summary>
        /// Setting this also hands the password to the users, uri and category tables, so every
        /// field is decrypted with the same key as the entries of this safe. The cached entries
        /// are dropped, so the next read builds them with the new key.
        /// </summary>
        public Password DecryptionPassword
        {
            set
            {
                _safePassword = value;
                _passwords = null;
                UsersTable.DecryptionPassword = value;
                DbUrisTable = new DbUriTable(value, _connection);
                DbCategoriesTable = new DbCategoryTable(value, _connection, Safe);
            }
        }

        /// <summary>
        /// Creates a new instance of DbPwdata.
        /// </summary>
        /// <param name="safeId">Id of safe for this instance.</param>
        /// <param name="connection">SQLite connection</param>
        /// <param name="safePassword">Safe master password</param>
        public DbPwdata(string safeId, SQLiteConnection connection, Password safePassword, DbUser usersTable, DbUriTable dbUrisTable, DbCategoryTable dbCategoriesTable, Safe safe, DbPasswordSyncTable dbSyncTable)
        {
            _safeId = safeId;
            _connection = connection;
            _safePassword = safePassword;
            UsersTable = usersTable;
            DbUrisTable = dbUrisTable;
            DbCategoriesTable = dbCategoriesTable;
            SyncTable = dbSyncTable;
            Safe = safe;
        }

        /// <summary>
        /// Reads only the ids of rows belonging to this safe; each entry loads its own fields
        /// later, on demand, with the password that is current at this point.
        /// </summary>
        private IEnumerable<DbPwdataEntry> QueryEntries()
        {
            _connection.EnsureConnected();
            var items = new List<DbPwdataEntry>();

            var selectQuery = "SELECT id from pwdata WHERE safe=@safeid;";
            using (var selectCommand = new SQLiteCommand(selectQuery, _connection))
            {
                selectCommand.Parameters.Add(new SQLiteParameter("@safeid", _safeId));
                using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                {
                    // A missing reader is reported as NO_DATA, the same error type that callers
                    // elsewhere treat as "not found".
                    if (reader == null)
                    {
                        throw new ApmException("No data reader (==null)", ApmErrorType.NO_DATA);
                    }
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            var id = reader.GetString(0);
                            var entry = new DbPwdataEntry(id, _safePassword, _connection, UsersTable, this, DbUrisTable, DbCategoriesTable, Safe);
                            items.Add(entry);
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Adds a new password entry to the safe. This method will insert a new (unique) id
        /// for the set of password information.
        /// </summary>
        /// <param name="title">Name for this password entry.</param>
        /// <param name="name">Name associated with this password entry.</param>
        /// <param name="userName">User name for password entry.</param>
        /// <param name="password">Password value.</param>
        /// <param name="comment">Some comment.</param>
        /// <param name="categoryName">The name of the category</param>
        public void AddPasswordEntry(string title, ApmSecureString name, ApmSecureString userName, Password password, string comment, string categoryName)
        {
            // All fields are encrypted with one master password object, which is disposed once the
            // row has been inserted.
            using (var mp = new MasterPassword())
            {
                mp.SetPassword(_safePassword);
                var eTitle = title.Encrypt(mp);
                var eName = mp.Encrypt(name);
                var eUserName = mp.Encrypt(userName);
                var eComment = comment.Encrypt(mp);
                var ePassword = password.Encrypt(mp);
                // An empty or null category stays null rather than being encrypted, so no category
                // row is created and categoryid is stored as NULL.
                var eCategoryName = string.IsNullOrEmpty(categoryName) ? null : categoryName.Encrypt(mp);

                InsertNewEntry(eTitle, eName, eUserName, eComment, ePassword, eCategoryName);
            }

            // force re-read
            _passwords = null;
        }

        /// <summary>
        /// Adds a new password entry to the safe. This method will insert a new (unique) id
        /// for the set of password information. The new password may not be
        /// encrypted.
        /// Is used for import.
        /// </summary>
        /// <param name="newLocalPassword">password information to be added</param>
        public void AddPasswordEntry(IPasswordInformation newLocalPassword)
        {
            // Import path: the values are taken exactly as the source provides them, which may
            // already be encrypted, and are stored without encrypting them here. The source uuids
            // and sync id are kept, so the entry keeps the same identity in both copies.
            using (var mp = new MasterPassword())
            {
                mp.SetPassword(_safePassword);
                var uuid = newLocalPassword.Id;
                var userUuid = newLocalPassword.User.Uuid;
                var uriUuid = newLocalPassword.Uri.Uuid;
                // A missing category gives a null uuid and a null name, so the insert leaves
                // categoryid empty.
                var categoryUuid = newLocalPassword.Category == null ? null : newLocalPassword.Category.Uuid;
                var eTitle = newLocalPassword.Title;
                var eName = newLocalPassword.Name.ToString();
                var eComment = newLocalPassword.Comment;
                var ePassword = newLocalPassword.Password.GetString();
                var eCategoryName = newLocalPassword.Category == null ? null : newLocalPassword.CategoryName;
                var eUserName = newLocalPassword.UserName.ToString();
                var syncId = newLocalPassword.SyncId;

                InsertNewEntry(eTitle, eName, eUserName, eComment, ePassword, eCategoryName, uuid, userUuid, uriUuid, categoryUuid, syncId);
            }

            // force re-read
            _passwords = null;
        }

        private void InsertNewEntry(string eTitle, string eName, string eUserName, string eComment, string ePassword, string eCategoryName, string passwordEntryUuid = null,
            String userEntryUuid = null, String uriEntryUuid = null, String categoryUuid = null, long syncId = 0)
        {
            // The user row is looked up by uuid first; only a NO_DATA error creates a new user,
            // and any other error is passed on to the caller.
            string userId;
            try
            {
                var userEntry = UsersTable.GetEntry(userEntryUuid);
                userId = userEntry.Id;
            }
            catch (ApmException ex)
            {
                if (ex.ErrorType == ApmErrorType.NO_DATA)
                    userId = UsersTable.AddNewUser(eUserName, null, userEntryUuid);
                else
                    throw;
            }

            // A uri row is always added for the name, reusing the given uuid when there is one.
            var uriTableEntry = DbUrisTable.AddUri(new ApmSecureString(eName, true), uriEntryUuid);
            var uriId = uriTableEntry.Id;

            string categoryId = null;
            if (eCategoryName != null)
            {
                var categoryTableEntry = DbCategoriesTable.AddCategory(eCategoryName, categoryUuid);
                categoryId = categoryTableEntry.Id;
            }

            _connection.EnsureConnected();

            // Imported entries keep their own id; new entries get a fresh base32 unique id.
            var id = passwordEntryUuid ?? UniqueIdGenerator.Instance.GetBase32UniqueId();
            using (var transaction = _connection.BeginTransaction())
            {
                var insertQuery = "INSERT INTO pwdata (id, uriid, password, title, comment, userid, safe, categoryid) VALUES (@id, @uriid, @password, @title, @comment, @userid, @safeid, @categoryid);";
                using (var insertCommand = new SQLiteCommand(insertQuery, _connection))
                {
                    insertCommand.Parameters.Add(new SQLiteParameter("@id", id));
                    insertCommand.Parameters.Add(new SQLiteParameter("@uriid", uriId));
                    insertCommand.Parameters.Add(new SQLiteParameter("@password", ePassword));
                    insertCommand.Parameters.Add(new SQLiteParameter("@title", eTitle));
                    insertCommand.Parameters.Add(new SQLiteParameter("@comment", eComment));
                    insertCommand.Parameters.Add(new SQLiteParameter("@userid", userId));
                    insertCommand.Parameters.Add(new SQLiteParameter("@safeid", _safeId));
                    // An empty category id is stored as NULL rather than an empty string, so
                    // category lookups on this entry return null.
                    insertCommand.Parameters.Add(!string.IsNullOrEmpty(categoryId) ?
                        new SQLiteParameter("@categoryid", categoryId) : new SQLiteParameter("@categoryid", null));

                    insertCommand.ExecuteNonQuery();
                }

                // If the commit fails, the error is logged, the transaction is rolled back and
                // the exception is thrown again, so no sync-table row is added for the id.
                try
                {
                    SqLiteConnectionExtension.Commit(transaction);

                }
                catch (SQLiteException ex)
                {
                    ErrorHandler.LogException(ex);
                    ErrorHandler.LogErrorMessage("Error on 'INSERT INTO pwdata'. Rollback.");
                    transaction.Rollback();
                    throw;
                }
            }

            SyncTable.AddNewEntry(id, Safe, syncId);
        }

        /// <summary>
        /// Deletes the password entry in this safe.
        /// </summary>
        /// <param name="pwDataEntry">Password data entry.</param>
        public void Delete(DbPwdataEntry pwDataEntry)
        {
            // The cache reset and the deletion of the dependent rows run under one lock on this
            // instance. The user row goes first, then the pwdata row, then uri and category rows
            // left without a reference.
            lock (this)
            {
                _passwords = null;
                var userEntry = UsersTable.GetEntry(pwDataEntry.UserId);
                userEntry.Delete();

                _connection.DeleteEntry("pwdata", pwDataEntry.Id);

                DbUrisTable.CleanUnusedUris();

                DbCategoriesTable.CleanUnusedCategories();

                Safe.InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.CLOUD_STATUS_UPDATED, Safe));
            }
        }

        #region Synchronization

        /// <summary>
        /// Gets all password uuids which are marked to be deleted in the next sync.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetPasswordEntriesWithDeleteSyncState()
        {
            return SyncTable.GetPasswordEntriesWithDeleteSyncState();
        }

        public void SetPasswordSyncStatusToDeleted(string passwordUuid)
        {
            SyncTable.SetPasswordSyncStatusToDeleted(passwordUuid);
        }

        #endregion

        /// <summary>
        /// Invokes the safe updated event.
        /// </summary>
        public void InvokeSafeUpdated()
        {
            Safe.InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.IMAGE_INDEX_UPDATED, Safe));
        }
    }
}
