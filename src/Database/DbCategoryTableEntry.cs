/*
 * Represents one pwcategory row holding an encrypted title. An instance starts from either the
 * encrypted title or the row id, and Id or EncryptedTitle fills in the missing half with a query,
 * caching it in _id or _eCategory. Title decrypts with the safe password on every read and
 * encrypts on write. Flush inserts a new row, and Delete removes the row through the connection
 * helpers.
 */
using System;
using System.Data.SQLite;
using SafeLib.Data;
using SafeLib.Helpers;
using Log.Exceptions;

namespace SafeLib.Database
{
    public class DbCategoryTableEntry : IPasswordCategory, ICategoryItem
    {
        /// <summary>
        /// Encrypted title. It stays null until it is passed to the constructor or loaded by
        /// QueryTitle.
        /// </summary>
        private string _eCategory;
        private readonly Password _safePassword;
        private readonly SQLiteConnection _connection;
        private string _id;
        private DbCategoryTable _dbCategoryTable;

        #region IInvokeable

        /// <summary>
        /// Raised only through InvokeObjectDeleted, which copies the handler into a local first so
        /// a listener unsubscribing between the check and the call cannot cause a null invocation.
        /// </summary>
        public event EventHandler ObjectDeleted;

        public void InvokeObjectDeleted(EventArgs e)
        {
            var handler = ObjectDeleted;
            if (handler != null) handler(this, e);
        }

        #endregion IInvokeable

        /// <summary>
        /// The parent safe object
        /// </summary>
        protected Safe Safe { get; private set; }

        /// <summary>
        /// Resolving Id may query by title. When no row matches, QueryId throws a
        /// DatabaseException, which becomes false here, while other ApmException types propagate.
        /// </summary>
        public bool Exists
        {
            get
            {
                try
                {
                    return !string.IsNullOrEmpty(Id);
                }
                catch(ApmException e)
                {
                    if(e.ErrorType==ApmErrorType.DatabaseException) return false;
                    throw;
                }
            }
        }

        /// <summary>
        /// A null or empty _id triggers a lookup by encrypted title. That lookup throws when no row
        /// has the title, and a found id is cached for later reads.
        /// </summary>
        internal string Id
        {
            get
            {
                if (string.IsNullOrEmpty(_id))
                {
                    return _id = QueryId();
                }
                return _id;
            }
        }

        public string Title
        {
            get
            {
                // The ciphertext is cached after the first load, but decryption runs again on each
                // read.
                var eTitle = _eCategory ?? (_eCategory = QueryTitle());
                return MasterPassword.Decrypt(eTitle, _safePassword);
            }
            set
            {
                // The row is written first and _eCategory takes whatever UpdateValue returns; only
                // then are listeners told.
                _eCategory = UpdateTitle(value);
                Safe.InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.PASSWORD_CATEGORY_UPDATED, this.Safe));
            }
        }

        /// <summary>
        /// Initializes a new object instance
        /// </summary>
        /// <param name="eCategory">The already encrypted category string</param>
        /// <param name="safePassword">The safe password object</param>
        /// <param name="connection">The current database connection</param>
        /// <param name="safe">A reference to the safe object</param>
        /// <param name="dbCategoryTable">A reference to the parent category table object</param>
        public DbCategoryTableEntry(string eCategory, Password safePassword, SQLiteConnection connection, Safe safe, DbCategoryTable dbCategoryTable)
        {
            _eCategory = eCategory;
            _connection = connection;
            _safePassword = safePassword;
            Safe = safe;
            _dbCategoryTable = dbCategoryTable;
        }

        /// <summary>
        /// Initializes a new object instance
        /// </summary>
        /// <param name="safePassword">The safe password object</param>
        /// <param name="connection">The current database connection</param>
        /// <param name="safe">A reference to the safe object</param>
        /// <param name="dbCategoryTable">A reference to the parent category table object</param>
        /// <param name="id">The category database id</param>
        public DbCategoryTableEntry(Password safePassword, SQLiteConnection connection, Safe safe, DbCategoryTable dbCategoryTable, string id)
        {
            _id = id;
            _connection = connection;
            _safePassword = safePassword;
            Safe = safe;
            _dbCategoryTable = dbCategoryTable;
        }

        /// <summary>
        /// Reads the title column of the row found through Id.
        /// </summary>
        private string QueryTitle()
        {
            return _connection.QueryString("pwcategory", "title", Id);
        }

        /// <summary>
        /// Gets the database uuid for the category requested
        /// </summary>
        /// <returns><see cref="DbCategoryTableEntry.Id"/></returns>
        /// <exception cref="ApmException">It throws an exception if the title field can't be found</exception>
        private string QueryId()
        {
            _connection.EnsureConnected();
            // The match compares the stored ciphertext with _eCategory as given, so it finds the
            // row only when both strings are identical.
            const string queryCmd = "SELECT id FROM pwcategory WHERE title=@title;";
            using (var cmd = new SQLiteCommand(queryCmd, _connection))
            {
                cmd.Parameters.Add(new SQLiteParameter("@title", _eCategory));
                var result = cmd.ExecuteScalar();
                if (result == null) throw new ApmException("Can't find id: '" + queryCmd + "'", ApmErrorType.DatabaseException);
                return result.ToString();
            }
        }

        private string UpdateTitle(string value)
        {
            string encryptedValue = MasterPassword.Encrypt(value, _safePassword);
            return _connection.UpdateValue("pwcategory", "title", encryptedValue, Id);
        }

        internal void Flush(string categoryUuid = null)
        {
            using (var transaction = _connection.BeginTransaction())
            {
                using (
                    var queryCmd =
                        new SQLiteCommand("INSERT INTO pwcategory (id, title) VALUES (@id, @title);", _connection))
                {
                    // A null categoryUuid draws a new base32 id from UniqueIdGenerator. The
                    // inserted id is not stored in _id, so a later Id read looks it up by title.
                    var uniqueId = categoryUuid ?? UniqueIdGenerator.Instance.GetBase32UniqueId();
                    queryCmd.Parameters.Add(new SQLiteParameter("@id", uniqueId));
                    queryCmd.Parameters.Add(new SQLiteParameter("@title", _eCategory));
                    queryCmd.ExecuteNonQuery();
                }

                SqLiteConnectionExtension.Commit(transaction);
            }
            Safe.InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.PASSWORD_CATEGORY_UPDATED, this.Safe));
        }

        public void Delete()
        {
            // For an entry built from a title alone, reading Id throws a DatabaseException rather
            // than returning empty when no row has that title.
            if (string.IsNullOrEmpty(Id)) return;
            _connection.DeleteEntry("pwcategory", Id);
        }

        public string EncryptedTitle
        {
            get
            {
                // Same lazy load as Title, but it returns the ciphertext without decrypting.
                return _eCategory ?? (_eCategory = QueryTitle());
            }
        }

        public string Uuid
        {
            get { return Id; }
        }
    }
}
