/*
 * Opens one SQLite connection to a safe file and exposes the safe through a DbSafe. That DbSafe is
 * created either by CreateDbSafe for a new file or by LoadDbSafe for an existing one. One of them
 * must run before the delegating members, since only IsPasswordSet checks for a missing DbSafe.
 * Sync state comes from the process-wide DbSafeSyncTable, combined with the password table's own
 * sync table, and changes to cloud or sync state raise CLOUD_STATUS_UPDATED on the owning Safe.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Threading;
using Help;
using Log.Exceptions;
using SafeLib.Data;
using SafeLib.Database.Exceptions;
using SafeLib.Helpers;
using System.Collections.Generic;

namespace SafeLib.Database {
    /// <summary>
    /// Access to a password safe stored in an SQLite database.
    /// </summary>
    internal class SqliteDatabase : IDisposable {
        private const int CONNECTION_DEFAULT_TIMEOUT = 1000;

        #region Member and Properties

        private readonly Uri _safeFileUri;
        /// <summary>
        /// Null after Dispose or Delete.
        /// </summary>
        private SQLiteConnection _connection;

        private DbSafe _dbSafe;
        private DbSafe DbSafe {
            get {
                return _dbSafe;
            }
            set {
                _dbSafe = value;
            }
        }

        /// <summary>
        /// The Safe this database belongs to; its events and status go to it alone.
        /// </summary>
        protected Safe Safe { get; private set; }

        public Password DecryptionPassword {
            // Forwarded as it is; a password table that is already loaded receives it too.
            set { DbSafe.DecryptionPassword = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SqliteDatabase"/> class.
        /// </summary>
        /// <param name="safeFile">The safe file.</param>
        /// <param name="databasePassword">The database password.</param>
        /// <param name="safe">The safe.</param>
        public SqliteDatabase( Uri safeFile, Password databasePassword, Safe safe ) {
            // The connection opens here, with retries; the DbSafe is only created later.
            _connection = CreateConnection( filePath: safeFile );
            _safeFileUri = safeFile;
            Safe = safe;
        }

        #endregion

        #region Properties

        #region DbSafe

        public string SafeName {
            get {
                return DbSafe.Name;
            }
            set {
                DbSafe.Name = value;
            }
        }

        public int ImageIndex {
            get
            {
                return DbSafe.ImageIndex;
            }
            set
            {
                DbSafe.ImageIndex = value;
            }
        }

        public Uri SafeFile {
            get {
                return _safeFileUri;
            }
        }

        public string PasswordHash {
            get {
                return DbSafe.PasswordHash;
            }
        }

        /// <summary>
        /// Gets the passwords for this safe.
        /// </summary>
        public IEnumerable<DbPwdataEntry> Passwords {
            get {
                // Reading this loads the password table on first use, built with whatever password
                // the DbSafe holds at that moment.
                return DbSafe.PasswordTable.Passwords;
            }
        }

        /// <summary>
        /// Gets all password categories.
        /// </summary>
        public IEnumerable<IPasswordCategory> PasswordCategories {
            get {
                return DbSafe.PasswordCategoryTable.Categories;
            }
        }

        public string CloudUserAccountName {
            get {
                return DbSafe.CloudUserAccountName;
            }
            set {
                DbSafe.CloudUserAccountName = value;
            }
        }

        public bool SafeIsAddedToCloud {
            // True once a non-empty cloud account name is stored; each read queries the database.
            get { return !string.IsNullOrEmpty( DbSafe.CloudUserAccountName ); }
            internal set { DbSafe.CloudUserAccountName = null; }
        }

        public SyncStatus SyncStatus {
            get {
                // Example: a safe status of NEW is returned as it is; only SYNC falls through to
                // the password-level check below.
                var safeStatus = DbSafeSyncTable.Instance.GetSyncStatus( DbSafe.Id );

                if(safeStatus.Status != SyncStatusEnum.SYNC) {
                    return safeStatus;
                }

                // When the safe is open and a password is set, the password table's sync table
                // supplies the result; otherwise the safe-level SYNC is returned.
                if( Safe.IsOpen && DbSafe.IsPasswordSet ) {
                    return DbSafe.PasswordTable.SyncTable.GetSyncStatus();
                }

                return safeStatus;
            }
            set {
                // Writes to the shared sync table keyed by the safe id, then notifies listeners.
                DbSafeSyncTable.Instance.SetSyncStatus( DbSafe.Id, value );

                Safe.InvokeSafeDataUpdated( new SafeDataUpdatedEventArgs( SafeDataEventType.CLOUD_STATUS_UPDATED, Safe ) );
            }
        }

        public string Id {
            get { return DbSafe.Id; }
        }

        public long SyncId {
            get { return DbSafeSyncTable.Instance.GetSyncId( DbSafe.Id ); }
        }

        public bool IsPasswordSet {
            get {
                if( DbSafe == null ) {
                    return false;
                }

                return DbSafe.IsPasswordSet;
            }
        }

        public bool IsDirty
        {
            get
            {
                return DbSafe.IsDirty;
            }
            set
            {
                DbSafe.IsDirty = value;
            }
        }

        #endregion

        #endregion

        #region Operational methods

        private static void CreateSchema( SQLiteConnection connection ) {
            connection.EnsureConnected();
            // The whole embedded script is sent as one command text, and SQLite runs its
            // statements in sequence.
            string schema = ResourceHelper.ReadResource( "SafeLib.Database.DbScheme" );
            using( var command = connection.CreateCommand() ) {
                command.CommandType = CommandType.Text;
                command.CommandText = schema;
                command.ExecuteScalar();
            }
        }

        internal static SQLiteConnection CreateConnection( Uri filePath ) {
            string connectionString = "Data Source=" + filePath.LocalPath;

            // Up to three attempts with 100 ms pauses between them. Example: two failed opens
            // followed by a success return after about 200 ms of sleeping, while a third failure
            // throws with the connection string and the last error.
            for(int i = 1; i <= 3; ++i) {
                SQLiteConnection connection = null;
                try {
                    connection = new SQLiteConnection( connectionString ) { DefaultTimeout = CONNECTION_DEFAULT_TIMEOUT };
                    connection.Open();

                    return connection;
                } catch(Exception e) {
                    // A failed connection is disposed before the retry so that no handle stays
                    // open.
                    connection?.Dispose();
                    if(i < 3) {
                        Thread.Sleep( 100 );
                        continue;
                    }
                    throw new Exception( "Exception while creating connection. Connection string: '" + connectionString + "'.", e );
                }
            }

            throw new Exception( "Exception while creating connection. Connection string: '" + connectionString + "'." );
        }

        public void Dispose() {
            // Locked on this instance so that concurrent calls don't both close; setting
            // _connection to null makes later calls do nothing.
            lock( this ) {
                if( _connection != null ) {
                    if(_connection.State != ConnectionState.Closed) {
                        _connection.Close();
                        _connection.Dispose();
                    }

                    _connection = null;
                }
            }
        }

        public void CreateDbSafe( Password password, string safeName, int safeImageIndex, string cloudUserAccountTitle, string safeUuid = null, long syncId = 0 ) {
            // The schema has to exist before AddDbSafe inserts the safe row.
            CreateSchema( _connection );
            AddDbSafe( connection: _connection, safeName: safeName, safeImageIndex: safeImageIndex, password: password, cloudUserAccountTitle: cloudUserAccountTitle, safeUuid: safeUuid, syncId: syncId );
        }

        /// <summary>
        /// Loads the SafeUi database.
        /// </summary>
        public void LoadDbSafe() {
            DbSafe = new DbSafe( connection: _connection, safe: Safe );
            // A file from another computer, or one given a new id, has no sync row here yet; it
            // gets one as a new safe does.
            try {
                // The returned value is unused: the call only checks for a sync row, and errors
                // other than DatabaseException propagate.
                DbSafeSyncTable.Instance.GetSyncId( DbSafe.Id );
            } catch( ApmException ex ) when( ex.ErrorType == ApmErrorType.DatabaseException ) {
                DbSafeSyncTable.Instance.AddNewEntry( DbSafe.Id, Safe );
            }
        }

        /// <summary>
        /// Adds to database.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="safeName">Name of the safe.</param>
        /// <param name="safeImageIndex">Index of the safe image from register.</param>
        /// <param name="password">The password.</param>
        private void AddDbSafe( SQLiteConnection connection, string safeName, int safeImageIndex, Password password, string cloudUserAccountTitle, string safeUuid = null, long syncId = 0 ) {
            var dbSafe = new DbSafe( connection: connection, safeName: safeName, safeImageIndex: safeImageIndex, databasePassword: password, safe: Safe, id: null, user: null, safeUuid: safeUuid );
            // Flush inserts the row and its sync entry, and the cloud account name can only be
            // written afterwards because the update targets the new row's id.
            DbSafe = dbSafe;
            dbSafe.Flush( syncId: syncId );
            dbSafe.CloudUserAccountName = cloudUserAccountTitle;

            if( !string.IsNullOrEmpty( safeUuid ) ) {
                // A given uuid marks the safe as SYNC; the property setter stores the status and
                // raises the update event.
                SyncStatus = new SyncStatus( SyncStatusEnum.SYNC );
            }
        }

        #region Password Methods

        /// <summary>
        /// Adds the password.
        /// </summary>
        /// <param name="title">The title.</param>
        /// <param name="name">The name.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="comment">The comment.</param>
        /// <param name="categoryName">The category.</param>
        public void AddPassword( string title, ApmSecureString name, ApmSecureString userName, Password password, string comment, string categoryName ) {
            // The entry goes through the password table, which is loaded on first use;
            // categoryName is passed on by name.
            DbSafe.PasswordTable.AddPasswordEntry( title: title, name: name, userName: userName, password: password, comment: comment, categoryName: categoryName );
        }
        #endregion

        public void Delete() {
            // The sync entry is removed first, while DbSafe.Id can still be queried through the
            // open connection; the safe file itself is not deleted here.
            DbSafeSyncTable.Instance.Delete( DbSafe.Id, Safe );
            SQLiteConnection connection = _connection;
            // Cleared before closing, so a later Dispose finds nothing to close.
            _connection = null;
            connection.Close();
            connection.Dispose();
        }

        public IEnumerable<string> GetPasswordEntriesWithDeleteSyncState()
        {
            return _dbSafe.GetPasswordEntriesWithDeleteSyncState();
        }

        public void SetPasswordSyncStatusToDeleted( string passwordUuid )
        {
            _dbSafe.SetPasswordSyncStatusToDeleted( passwordUuid );
        }

        public void AddPassword( IPasswordInformation newLocalPassword ) {
            DbSafe.PasswordTable.AddPasswordEntry( newLocalPassword );
        }

        public void GenerateNewId() {
            DbSafe.GenerateNewId();
        }

        #endregion

    }
}
