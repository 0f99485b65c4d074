/*
 * Represents one row of the pwdata table, keyed by its id, and reads each column lazily through
 * the SQLite connection. Title, comment, password, user name, user id and uri entry are cached in
 * fields, and ResetMembers drops those caches. The public setters write through to the database,
 * mostly via the private Update helpers, which also mark the entry in the sync table. The setters
 * then raise ObjectUpdated. Merge and the Encrypted setters store values unencrypted. Delete hands
 * the row to DbPwdata, then removes the sync row and raises ObjectDeleted.
 */
using System;
using Log.Exceptions;
using Log.Logger;
using SafeLib.Data;
using System.Data.SQLite;
using SafeLib.Helpers;
using Help;
namespace SafeLib.Database
{
    /// <summary>
    /// Stores one password entry.
    /// </summary>
    internal class DbPwdataEntry : IPasswordInformation, IDeletableItem
    {
        /// <summary>
        /// Row key passed to every pwdata column query and update, and the key under which the sync
        /// table tracks this entry.
        /// </summary>
        private readonly string _id;
        /// <summary>
        /// Cached encrypted title; null means it has not been read yet, so the next read queries
        /// the column.
        /// </summary>
        private string _title;
        private string _comment;
        /// <summary>
        /// Cached Password built from the stored ciphertext; the Password setter and ResetMembers
        /// set it back to null.
        /// </summary>
        private Password _password;
        /// <summary>
        /// Key used to encrypt values before storing them and to decrypt title and comment on read.
        /// </summary>
        private readonly Password _safePassword;
        private ApmSecureString _userName;
        private readonly SQLiteConnection _connection;
        /// <summary>
        /// Cached foreign key into the user table; UserId treats null or empty as not loaded.
        /// </summary>
        private string _userId;
        private readonly DbUser _dbUser;
        // to update sqlite 'pwdata' table
        private readonly DbPwdata _dbPwdata;

        // making this easy
        private readonly DbUriTable _dbUris;
        /// <summary>
        /// Lazily loaded uri row; the Name setter creates one when the lookup returns null.
        /// </summary>
        private DbUriTableEntry _dbUriTableEntry;

        // making this easy
        private readonly DbCategoryTable _dbCategoryTable;

        /// <summary>
        /// Safe connected with this data entry.
        /// </summary>
        public Safe Safe { get; private set; }

        /// <summary>
        /// Creates a new instance of DbPwdataEntry.
        /// </summary>
        /// <param name="id">Password entry id</param>
        /// <param name="safePassword">Safe password (masterpasword)</param>
        /// <param name="connection">SQLite connection object</param>
        public DbPwdataEntry(string id, Password safePassword, SQLiteConnection connection, DbUser dbUser, DbPwdata dbPwdata, DbUriTable dbUris, DbCategoryTable dbCategoryTable, Safe safe)
        {
            _id = id;
            _safePassword = safePassword;
            _connection = connection;
            _dbUser = dbUser;
            _dbPwdata = dbPwdata;
            _dbUris = dbUris;
            _dbCategoryTable = dbCategoryTable;
            Safe = safe;
        }

        /// <summary>
        /// Password entry ID.
        /// </summary>
        public string Id
        {
            get { return _id; }
        }

        /// <summary>
        /// Gets/sets the sync id for this password data entry.
        /// </summary>
        public long SyncId
        {
            // If there is no sync row for this entry (GetEntryWithUuid's DatabaseException), its
            // timestamp is renewed and the sync id is read again. Any other error is thrown again.
            get
            {
                try
                {
                    return _dbPwdata.SyncTable.GetSyncId(_id);
                }
                catch (ApmException ex)
                {
                    if (ex.ErrorType == ApmErrorType.DatabaseException)
                    {
                        _dbPwdata.SyncTable.RenewSyncTableTimeStampForPwDataEntry(_id);
                        // This second read is outside the try block, so if it still fails its
                        // exception reaches the caller.
                        return _dbPwdata.SyncTable.GetSyncId(_id);
                    }
                    throw ex;
                }

            }
            // Writes straight to the sync table; nothing is cached here, so the getter always
            // reads it back.
            set { _dbPwdata.SyncTable.SetSyncId(_id, value); }
        }

        /// <summary>
        /// Gets/sets the sync status for this password data entry.
        /// </summary>
        public SyncStatus SyncStatus
        {
            // Not cached: every read asks the sync table for the current status.
            get { return _dbPwdata.SyncTable.GetSyncStatus(Id); }
            private set { _dbPwdata.SyncTable.SetSyncStatus(Id, value); }
        }
        
        /// <summary>
        /// Get the user entry.
        /// </summary>
        public IUserItem User
        {
            // Queries the user table on each access instead of caching the entry.
            get { return QueryUser(); }
        }

        /// <summary>
        /// Gets the uri of the password entry.
        /// </summary>
        public IUriItem Uri
        {
            // May be null when the uri lookup finds nothing; Name covers that case with an empty
            // string.
            get { return DbUriTableEntry; }
        }

        /// <summary>
        /// Gets the category
        /// </summary>
        public ICategoryItem Category
        {
            // Null when the categoryid column is null or empty; otherwise the category table is
            // asked for the row.
            get { return QueryCategoryEntry(); }
        }

        /// <summary>
        /// Password data (encrypted).
        /// </summary>
        public string EncryptedPassword
        {
            // Read from the column on each access; it does not use or fill the _password cache.
            get
            {
                // Do no cache this value
                return _connection.QueryString("pwdata", "password", _id);
            }
            // Stores the given string unchanged; unlike the Password setter it neither marks the
            // sync table nor raises ObjectUpdated.
            set
            {
                _connection.UpdateValue("pwdata", "password", value, _id);
            }
        }

        /// <summary>
        /// Title (encrypted).
        /// </summary>
        public string EncryptedTitle
        {
            get { return _title ?? (_title = QueryTitle()); }
            // Passes encrypt=false, so the value is stored as given; UpdateTitle still marks the
            // sync table, and the cache takes UpdateValue's return value.
            set { _title = UpdateTitle(value, false); }
        }

        /// <summary>
        /// Comment (encrypted).
        /// </summary>
        public string EncryptedComment
        {
            get { return _comment ?? (_comment = QueryComment()); }
            set { _comment = UpdateComment(value, false); }
        }

        /// <summary>
        /// User name (encrypted).
        /// </summary>
        public string EncryptedUserName
        {
            // Reads the name through the user row found by UserId, not from pwdata.
            get { return QueryUser().EncrypedName; }
        }

        /// <summary>
        /// Name of the category (encrypted)
        /// </summary>
        public string EncryptedCategoryName
        {
            get
            {
                // NO_DATA from the category lookup yields null, the same result as an entry
                // without a category id.
                try
                {
                    DbCategoryTableEntry category = QueryCategoryEntry();
                    return category == null ? null : category.EncryptedTitle;
                }
                catch (ApmException ex)
                {
                    if (ex.ErrorType == ApmErrorType.NO_DATA)
                    {
                        return null;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the foreign id of the user/name entry.
        /// </summary>
        public string UserId
        {
            get
            {
                // The first read queries pwdata.userid and caches it; ResetMembers clears it so a
                // later read fetches it again.
                if (string.IsNullOrEmpty(_userId))
                {
                    return _userId = QueryUserId();
                }
                return _userId;
            }
        }

        #region Events

        public event EventHandler ObjectUpdated;

        public event EventHandler ObjectDeleted;

        public void InvokeObjectUpdated(EventArgs e)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a null invocation.
            var handler = ObjectUpdated;
            if (handler != null)
                handler(this, e);
        }

        public void InvokeObjectDeleted(EventArgs e)
        {
            var handler = ObjectDeleted;
            if (handler != null)
                handler(this, e);
        }

        #endregion

        /// <summary>
        /// Gets and sets the title.
        /// </summary>
        public string Title
        {
            get
            {
                // The cache holds ciphertext, so each read decrypts again with the safe password.
                var t = _title ?? (_title = QueryTitle());
                return MasterPassword.Decrypt(t, _safePassword);
            }
            set
            {
                // The plain value is encrypted before it is stored; the cache then holds what
                // UpdateValue returned.
                _title = UpdateTitle(value, true);
                InvokeObjectUpdated(new EventArgs());
            }
        }

        /// <summary>
        /// Gets the DbUriTableEntry.
        /// </summary>
        private DbUriTableEntry DbUriTableEntry
        {
            get { return _dbUriTableEntry ?? (_dbUriTableEntry = QueryUriTableEntry()); }
        }

        /// <summary>
        /// Gets the name, for example "amazon.de". Returns never null.
        /// </summary>
        public ApmSecureString Name
        {
            get
            {
                // Never returns null: without a uri row the result is a new empty ApmSecureString.
                DbUriTableEntry entry = DbUriTableEntry;
                if (entry != null)
                    return entry.Address;
                return new ApmSecureString("");
            }
            set
            {
                DbUriTableEntry entry = DbUriTableEntry;
                if (entry == null)
                {
                    // No uri row was found, so one is added to the uri table and cached for later
                    // reads.
                    _dbUriTableEntry = CreateUriTableEntry(value);
                }
                else
                {
                    // Updates the existing uri row's address; this branch does not call the sync
                    // table.
                    _dbUriTableEntry.Address = value;
                }
            }
        }

        /// <summary>
        /// Gets/sets the comment.
        /// </summary>
        public string Comment
        {
            get
            {
                var c = _comment ?? (_comment = QueryComment());
                return MasterPassword.Decrypt(c, _safePassword);
            }
            set
            {
                _comment = UpdateComment(value, true);
                InvokeObjectUpdated(new EventArgs());
            }
        }

        /// <summary>
        /// Gets/sets the password.
        /// </summary>
        public Password Password
        {
            // Cached after the first read; QueryPassword wraps the column's ciphertext with the
            // safe password and safe.
            get { return _password ?? (_password = QueryPassword()); }
            set
            {
                UpdatePassword(value, true);
                // Clears the cache so the next read builds the Password from the stored value.
                _password = null;
                InvokeObjectUpdated(new EventArgs());
            }
        }

        /// <summary>
        /// Gets/sets the user name.
        /// </summary>
        public ApmSecureString UserName
        {
            get { return _userName ?? (_userName = QueryUserName()); }
            set
            {
                // UpdateUserName writes to the user row and returns user.Name, which becomes the
                // cache.
                _userName = UpdateUserName(value, true);
                InvokeObjectUpdated(new EventArgs());
            }
        }

        /// <summary>
        /// Gets or sets the name of the category
        /// </summary>
        public string CategoryName
        {
            get { return QueryCategoryName(); }
            set
            {
                // Null or empty clears pwdata.categoryid; any other value is encrypted and linked
                // through a category row.
                if (string.IsNullOrEmpty(value))
                    DeleteCategoryName();
                else
                    UpdateCategoryName(value, true);

                // Runs after either branch, so a category row no longer referenced by an entry can
                // be removed.
                _dbCategoryTable.CleanUnusedCategories();
                InvokeObjectUpdated(new EventArgs());
            }
        }

        private string QueryUserId()
        {
            // Do not cache this value, as we may need a more current value.
            return _connection.QueryString("pwdata", "userid", _id);
        }

        private ApmSecureString QueryUserName()
        {
            return QueryUser().Name;
        }

        private DbUserEntry QueryUser()
        {
            _connection.EnsureConnected();
            // Uses UserId, so the user lookup relies on the cached foreign key when one is
            // present.
            return _dbUser.GetEntry(UserId);
        }

        private string QueryTitle()
        {
            return _connection.QueryString("pwdata", "title", _id);
        }

        private string QueryComment()
        {
            return _connection.QueryString("pwdata", "comment", _id);
        }

        private DbUriTableEntry QueryUriTableEntry()
        {
            // The uri row is found through this entry's uriid column.
            var entryId = _connection.QueryString("pwdata", "uriid", _id);
            return _dbUris.GetEntry(entryId);
        }

        private string QueryCategoryName()
        {
            try
            {
                var cat = QueryCategoryEntry();
                return cat == null ? null : cat.Title;
            }
            catch (ApmException ex)
            {
                if (ex.ErrorType == ApmErrorType.NO_DATA)
                {
                    // NO_DATA yields an empty string here, whereas EncryptedCategoryName returns
                    // null for the same case.
                    return "";
                }
                throw;
            }
        }

        private DbCategoryTableEntry QueryCategoryEntry()
        {
            var categoryid = _connection.QueryString("pwdata", "categoryid", _id);
            // With no category id the category table is not queried.
            if (string.IsNullOrEmpty(categoryid))
                return null;

            return _dbCategoryTable.GetEntry(categoryid);
        }

        private Password QueryPassword()
        {
            // No cache
            var pw = _connection.QueryString("pwdata", "password", _id);
            // The column is read fresh each time; caching is done by the Password property.
            return new Password(pw, _safePassword, Safe);
        }

        /// <summary>
        /// Encrypts the title (if requested) and stores it in the database.
        /// </summary>
        private string UpdateTitle(string value, bool encrypt = true)
        {
            // With encrypt=false the given value is stored unchanged; Merge and the Encrypted
            // setters use that path.
            var eValue = encrypt ? MasterPassword.Encrypt(value, _safePassword) : value;
            var retVal = _connection.UpdateValue("pwdata", "title", eValue, _id);
            _dbPwdata.SyncTable.Update(_id, Safe);
            return retVal;
        }

        /// <summary>
        /// Encrypts the name and stores it in the database.
        /// </summary>
        private string UpdateName(string value)
        {
            var eValue = MasterPassword.Encrypt(value, _safePassword);
            string retVal = _connection.UpdateValue("pwdata", "name", eValue, _id);
            _dbPwdata.SyncTable.Update(_id, Safe);
            return retVal;
        }

        /// <summary>
        /// Encrypts the comment (if requested) and stores it in the database.
        /// </summary>
        private string UpdateComment(string value, bool encrypt = true)
        {
            var eValue = encrypt ? MasterPassword.Encrypt(value, _safePassword) : value;
            var retVal = _connection.UpdateValue("pwdata", "comment", eValue, _id);
            _dbPwdata.SyncTable.Update(_id, Safe);
            return retVal;
        }

        /// <summary>
        /// Encrypts the password (if requested) and stores it in the database.
        /// </summary>
        private void UpdatePassword(Password value, bool encrypt = true)
        {
            // With encrypt=false the Password's string form is stored as is instead of being
            // encrypted again.
            var eValue = encrypt ? MasterPassword.Encrypt(value, _safePassword) : value.GetString();
            _connection.UpdateValue("pwdata", "password", eValue, _id);
            _dbPwdata.SyncTable.Update(_id, Safe);
        }

        /// <summary>
        /// Stores the user's name in the user entry.
        /// </summary>
        private ApmSecureString UpdateUserName(ApmSecureString value, bool encrypt = true)
        {
            // The user name lives in the user row linked by UserId, not in pwdata.
            var user = _dbUser.GetEntry(UserId);
            if (encrypt)
            {
                user.Name = value;
            }
            else
            {
                // The raw string goes into the user's encrypted-name field without encryption.
                user.EncrypedName = value.ToString();
            }

            _dbPwdata.SyncTable.Update(_id, Safe);
            // Returns the name as the user entry now reports it, so the caller's cache matches the
            // user row.
            return user.Name;
        }

        private DbUriTableEntry CreateUriTableEntry(ApmSecureString value, String uriEntryUuid = null)
        {
            DbUriTableEntry createdUri = _dbUris.AddUri(value, uriEntryUuid);
            _dbPwdata.SyncTable.Update(_id, Safe);
            return createdUri;
        }

        private void UpdateCategoryName(String value, bool encrypt = true)
        {
            var eValue = encrypt ? MasterPassword.Encrypt(value, _safePassword) : value;
            // A category row is built from the encrypted title; if it does not report Exists,
            // Flush stores it first, so cat.Id can be linked below.
            var cat = new DbCategoryTableEntry(eValue, _safePassword, _connection, this.Safe, _dbCategoryTable);
            if (!cat.Exists)
                cat.Flush();

            // UpdateCategoryId marks the sync table for a non-empty id, and the next line marks it
            // again.
            UpdateCategoryId(cat.Id);

            _dbPwdata.SyncTable.Update(_id, Safe);
        }

        private void DeleteCategoryName()
        {
            string noCategory = null;
            // Writing null unlinks the category; cleaning unused categories is left to the caller,
            // as the CategoryName setter does.
            _connection.UpdateValue("pwdata", "categoryid", noCategory, this.Id);
            _dbPwdata.SyncTable.Update(_id, Safe);
        }

        private void UpdateCategoryId(string value)
        {
            // A null or empty id is ignored, so the existing link and the sync state stay as they
            // are.
            if (!string.IsNullOrEmpty(value))
            {
                _connection.UpdateValue("pwdata", "categoryid", value, this.Id);
                _dbPwdata.SyncTable.Update(_id, Safe);
            }
        }

        public void Delete()
        {
            // DbPwdata.Delete deletes the user row and the pwdata row, cleans unused uris and
            // categories, and raises the safe event; only then is the sync row removed.
            _dbPwdata.Delete(this);
            _dbPwdata.SyncTable.Delete(_id, Safe);
            InvokeObjectDeleted(new EventArgs());
        }

        public void Merge(IPasswordInformation otherPassword)
        {
            // Only null clears the category; an empty string goes to UpdateCategoryName, unlike
            // the CategoryName setter.
            if (otherPassword.CategoryName == null)
            {
                DeleteCategoryName();
            }
            else
            {
                UpdateCategoryName(otherPassword.CategoryName, false);
            }
            // In Merge each value from the other entry is written as given, with encrypt=false.
            UpdateComment(otherPassword.Comment, false);

            var thisUri = this.DbUriTableEntry;
            if (thisUri == null)
            {
                // The new uri row takes the other entry's uri uuid, so both sides refer to the
                // same uri id.
                _dbUriTableEntry = CreateUriTableEntry(otherPassword.Name, otherPassword.Uri.Uuid);
            }
            else
            {
                _dbUriTableEntry.UpdateAddress(otherPassword.Name, false);
            }

            UpdatePassword(otherPassword.Password, false);
            UpdateTitle(otherPassword.Title, false);
            UpdateUserName(otherPassword.UserName, false);
            // Last, since each update above stamps the entry anew.
            SyncId = otherPassword.SyncId;
            // Clears every cache so the next reads return the merged values from the database.
            ResetMembers();
            // Raises the safe's update event through DbPwdata once all merged fields are stored.
            _dbPwdata.InvokeSafeUpdated();
        }

        public void SetStatusToSync()
        {
            // Goes through the private SyncStatus setter, which writes the status to the sync
            // table.
            this.SyncStatus = new SyncStatus(SyncStatusEnum.SYNC);
        }

        public void SetStatusToNew()
        {
            this.SyncStatus = new SyncStatus(SyncStatusEnum.NEW);
        }

        private void ResetMembers()
        {
            _title = null;
            _comment = null;
            _password = null;
            _userName = null;
            _userId = null;
            _dbUriTableEntry = null;
        }
    }
}
