/*
 * Wraps the single safe row of an open SQLite safe file and the tables that hang off it. Scalar
 * columns (name, avatar index, id, password hash) are read through lazily filled caches. Setters
 * write straight to the database and then clear the cache, so the next read queries again. The
 * password and category tables are built on first access from the connection and the password held
 * at that moment. Changes to name or image also update the shared DbSafeSyncTable instance and
 * raise CLOUD_STATUS_UPDATED on the owning Safe, while Flush inserts or updates the row from the
 * backing fields.
 */
using System.Collections.Generic;
using Help;
using Log.Exceptions;
using SafeLib.Data;
using SafeLib.Helpers;
using System;
using System.Data;
using System.Data.SQLite;

namespace SafeLib.Database {
    /// <summary>
    /// Represents a password database.
    /// </summary>
    internal class DbSafe {
        /// <summary>
        /// Shared by every table object created here; DbSafe never disposes it.
        /// </summary>
        private readonly SQLiteConnection _connection;

        #region Backing Fields

        private string _name;
        /// <summary>
        /// int.MinValue marks the value as unknown; any negative value makes ImageIndex query the
        /// avatarid column again.
        /// </summary>
        private int _imageIndex = int.MinValue;
        /// <summary>
        /// Null until a password is passed to the constructor or assigned through
        /// DecryptionPassword; IsPasswordSet reports exactly this.
        /// </summary>
        private Password _databasePassword;
        /// <summary>
        /// Null or empty means the safe row has not been inserted yet: Flush then inserts, and the
        /// Id getter queries the database.
        /// </summary>
        private string _id;
        private readonly DbUserEntry _user;

        private string _passwordHash;
        private DbPwdata _dbPwdata;
        private DbCategoryTable _dbCategoryTable;
        private DbSafeSyncTable _syncSafeTable;
        /// <summary>
        /// Decides both the id Flush inserts and which form of the password it writes.
        /// </summary>
        private readonly string _uuidLoadedFromServer;

        #endregion

        #region Member and Properties

        protected Safe Safe { get; private set; }

        /// <summary>
        /// The name of the password database.
        /// </summary>
        public string Name {
            get {
                if( _name != null ) {
                    return _name;
                }

                _name = QueryName();
                return _name;
            }
            set {
                UpdateName( name: value );
                // Clearing after the write makes the next read come from the database rather than
                // from the assigned value.
                _name = null;
            }
        }

        public int ImageIndex {
            get {
                // Example: after the two-argument constructor _imageIndex is int.MinValue, so the
                // first read queries; a stored 4 is then cached and returned without another
                // query.
                if( _imageIndex >= 0 ) {
                    return _imageIndex;
                }

                _imageIndex = QueryImageIndex();
                return _imageIndex;
            }
            set {
                // A negative value is not written, but the cache is still reset below, so the next
                // read returns the stored index.
                if( value >= 0 ) {
                    UpdateImageIndex( imageIndex: value );
                }
                _imageIndex = int.MinValue;
            }
        }

        /// <summary>
        /// Unique constant Id of the database, which is not null.
        /// </summary>
        internal string Id {
            get {
                // An empty id counts as missing, so it is queried again.
                if( !string.IsNullOrEmpty( _id ) ) {
                    return _id;
                }

                _id = QueryId();
                return _id;
            }
        }

        public string PasswordHash {

            get {
                // Queried once and then cached; with no setter to clear it, the cached hash lasts
                // as long as this object.
                if( string.IsNullOrEmpty( _passwordHash ) ) {
                    _passwordHash = QueryPasswordHash();
                }

                return _passwordHash;
            }
        }

        /// <summary>
        /// Table <code>pwdata</code>, which is loaded during runtime, if needed.
        /// </summary>
        public DbPwdata PasswordTable {
            get {
                // Built with the password held at first access; DecryptionPassword keeps an
                // already loaded table in step afterwards.
                return _dbPwdata ?? (_dbPwdata = LoadPasswordTable());
            }
        }

        /// <summary>
        /// Category table, which is loaded during runtime, if needed.
        /// </summary>
        public DbCategoryTable PasswordCategoryTable {
            get {
                // Taken from the password table rather than built separately, so reading
                // categories also loads the password table, and both share one category table
                // object.
                return _dbCategoryTable ?? (_dbCategoryTable = LoadCategoryTable());
            }
        }

        /// <summary>
        /// Determines, if password for database is set.
        /// </summary>
        public bool IsPasswordSet {
            get { return _databasePassword != null; }
        }

        /// <summary>
        /// Assigns the password needed to decrypt this table.
        /// </summary>
        /// <remarks>
        /// The password is maintained RAM.
        /// </remarks>
        public Password DecryptionPassword {
            set {
                _databasePassword = value;
                // A password table loaded later takes _databasePassword when it is created, so
                // only an already loaded one needs the new value here, and the category table is
                // taken from it again.
                if( _dbPwdata != null ) {
                    _dbPwdata.DecryptionPassword = value;
                    _dbCategoryTable = null;
                }
            }
        }

        #region cloud

        public string CloudUserAccountName {
            get {
                // Not cached: every read queries the cloudusername column.
                return QueryCloudUserName();
            }
            set {
                UpdateCloudUserName( cloudUserName: value );
                // The event is raised after the write, so handlers see the new account name.
                Safe.InvokeSafeDataUpdated( new SafeDataUpdatedEventArgs( SafeDataEventType.CLOUD_STATUS_UPDATED, Safe ) );
            }
        }

        #endregion

        public bool IsDirty {
            get {
                // Read from the isdirty column on every access, with no caching.
                return QueryIsDirty();
            }
            set {
                UpdateIsDirty(value);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DbSafe"/> class.
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="safeName">Name of the safe.</param>
        /// <param name="safeImageIndex">Index of the safe image from register.</param>
        /// <param name="databasePassword">The database password.</param>
        /// <param name="safe">The safe which this entry belongs to.</param>
        /// <param name="id">The unique id of the entry.</param>
        /// <param name="user">The user, which belongs to this safe.</param>
        /// <param name="safeUuid">Safe uuid which should be used to add new safe</param>
        internal DbSafe( SQLiteConnection connection, string safeName, int safeImageIndex, Password databasePassword, Safe safe, string id = null, DbUserEntry user = null, string safeUuid = null ) {
            // Used for a safe that is not stored yet: the id normally stays null so that Flush
            // inserts, and the name, index and password given here are what Flush writes.
            _connection = connection;
            _name = safeName;
            _imageIndex = safeImageIndex;
            _databasePassword = databasePassword;
            _id = id;
            _user = user;
            _uuidLoadedFromServer = safeUuid;
            Safe = safe;
        }

        public DbSafe( SQLiteConnection connection, Safe safe )
        {
            // Used when opening an existing file: every value, including the id, is queried
            // lazily, and no password is held until DecryptionPassword is assigned.
            _connection = connection;
            Safe = safe;
        }

        #endregion

        #region Operational methods

        private DbPwdata LoadPasswordTable() {
            // Every table gets the same connection and the password held now; reading Id here runs
            // the id query if the id is not cached yet.
            var dbCategoriesTable = new DbCategoryTable( _databasePassword, _connection, Safe );
            return new DbPwdata(
                    Id, _connection, _databasePassword, new DbUser(_connection, _databasePassword ), new DbUriTable( _databasePassword, _connection ), dbCategoriesTable, Safe, new DbPasswordSyncTable(_connection) );
        }

        private DbCategoryTable LoadCategoryTable() {
            return PasswordTable.DbCategoriesTable;
        }

        private string QueryId() {

            _connection.EnsureConnected();

            // There is no WHERE clause, so the id of whichever row comes first is taken;
            // ExecuteScalar returns null when the table has no rows, which becomes an UNEXPECTED
            // error.
            using( var cmd = new SQLiteCommand("SELECT id from safe;", _connection) ) {
                var result = cmd.ExecuteScalar();

                if( result == null ) {
                    throw new ApmException( "Can't find safe id", ApmErrorType.UNEXPECTED );
                }

                return result.ToString();
            }
        }

        private string QueryName() {
            return _connection.QueryString( "safe", "name", Id );
        }

        private void UpdateName( string name ) {
            _connection.EnsureConnected();
            _connection.UpdateValue( "safe", "name", name, Id );
            // The database write comes first, then the sync table is told the safe changed, then
            // listeners are notified, so handlers read the new value.
            DbSafeSyncTable.Instance.Update( Id, Safe );

            Safe.InvokeSafeDataUpdated( new SafeDataUpdatedEventArgs( SafeDataEventType.CLOUD_STATUS_UPDATED, Safe ) );
        }

        private int QueryImageIndex() {
            return _connection.QueryInt( "safe", "avatarid", Id );
        }

        private void UpdateImageIndex( int imageIndex ) {
            _connection.UpdateValue( "safe", "avatarid", imageIndex, Id );
            DbSafeSyncTable.Instance.Update( Id, Safe );

            Safe.InvokeSafeDataUpdated( new SafeDataUpdatedEventArgs( SafeDataEventType.CLOUD_STATUS_UPDATED, Safe ) );
        }

        private string QueryPasswordHash() {
            _connection.EnsureConnected();

            using( var cmd = new SQLiteCommand("SELECT password from safe WHERE id = @id;", _connection) ) {
                cmd.Parameters.Add( new SQLiteParameter( "@id", Id ) );

                var result = cmd.ExecuteScalar();

                // A missing row yields null and is reported as an UNEXPECTED error.
                if( result == null ) {
                    throw new ApmException( "Can't find password in db", ApmErrorType.UNEXPECTED );
                }

                return result.ToString();
            }
        }

        private void UpdateCloudUserName( string cloudUserName ) {
            _connection.EnsureConnected();
            _connection.UpdateValue( "safe", "cloudusername", cloudUserName, Id );
        }

        private string QueryCloudUserName()  {
            return _connection.QueryString( "safe", "cloudusername", Id );
        }

        internal void Flush(long syncId = 0) {
            _connection.EnsureConnected();
            // Decides between INSERT and UPDATE; for an insert the id is only chosen further down.
            bool isNew = string.IsNullOrEmpty( _id );

            string query = isNew ? "INSERT INTO safe (id, name, password, avatarid) VALUES(@id, @name, @password, @avatarid);" : "UPDATE safe SET name=@name, password=@password, avatarid=@avatarid WHERE id=@id;";

            using( var transaction = _connection.BeginTransaction() ) {
                using( var cmd = new SQLiteCommand(query, _connection, transaction) ) {
                    object userId = null;

                    if( _user != null && !string.IsNullOrEmpty( _user.Id ) ) {
                        userId = _user.Id;
                    }

                    // The password column gets GetHashValue() for a locally created safe and
                    // GetString() when a server uuid was given; either way _databasePassword must
                    // be non-null here.
                    object value = _uuidLoadedFromServer == null ? _databasePassword.GetHashValue() : _databasePassword.GetString() ;

                    // Values come from the backing fields, not from the lazy properties, so only
                    // values that were cached or given to the constructor are written.
                    cmd.Parameters.Add( new SQLiteParameter( "@name",  _name ) );
                    cmd.Parameters.Add( new SQLiteParameter( "@password", value ) );
                    cmd.Parameters.Add( new SQLiteParameter( "@userid",  userId ) );
                    cmd.Parameters.Add( new SQLiteParameter( "@avatarid",  _imageIndex ) );

                    if( isNew ) {
                        // A server uuid keeps the same id on both sides; otherwise a new one is
                        // generated. The sync entry goes to the separate sync database, outside
                        // this transaction, once the row is stored.
                        string safeId = _uuidLoadedFromServer ?? UniqueIdGenerator.Instance.GetBase32UniqueId();
                        cmd.Parameters.Add( new SQLiteParameter( "@id", safeId ) );
                        _id = safeId;
                    } else {
                        cmd.Parameters.Add( new SQLiteParameter( "@id",  _id ) );
                    }

                    cmd.ExecuteNonQuery();
                }

                SqLiteConnectionExtension.Commit( transaction );
            }
            if( isNew ) {
                // Only a newly inserted safe gets a sync entry; an update leaves the sync table
                // untouched.
                DbSafeSyncTable.Instance.AddNewEntry( _id, Safe, syncId );
            }
        }

        public IEnumerable<string> GetPasswordEntriesWithDeleteSyncState()
        {
            // Delegates to the password table, loading it on first use.
            return PasswordTable.GetPasswordEntriesWithDeleteSyncState();
        }

        public void SetPasswordSyncStatusToDeleted( string passwordUuid )
        {
            PasswordTable.SetPasswordSyncStatusToDeleted( passwordUuid );
        }

        public void GenerateNewId() {
            // Example: the safe row keyed by the current Id is rewritten with a fresh base32 id,
            // which then replaces the cached _id.
            UpdateId( UniqueIdGenerator.Instance.GetBase32UniqueId() );
        }

        private void UpdateId( string value ) {
            // Id is evaluated as the row to update before _id is overwritten with the value
            // UpdateValue returns.
            _id = _connection.UpdateValue( "safe", "id", value, Id );
        }

        private bool QueryIsDirty() {
            var retVal = _connection.QueryInt( "safe", "isdirty", Id );

            // Only a stored 1 counts as dirty; 0 or any other integer reads as false.
            return retVal == 1;
        }

        private void UpdateIsDirty( bool value ) {
            // true is stored as 1 and false as 0, the two values QueryIsDirty tells apart.
            _connection.UpdateValue( "safe", "isdirty", value? 1 : 0, Id );
        }

        #endregion
    }
}
