using System.Data;
using System.Data.SQLite;
using SafeLib.Data;
using SafeLib.Helpers;
using Log.Exceptions;
using Help;

namespace SafeLib.Database
{
    /// <summary>
    /// Shared logic for sync-tracking tables; each row ties an entry uuid to a sync timestamp in
    /// ticks and a SyncStatus code.
    /// </summary>
    internal abstract class DbSyncTableBase
    {
        /// <summary>
        /// The open SQLite connection to work on
        /// </summary>
        protected SQLiteConnection Connection;

        /// <summary>
        /// Holds a reference to the database when used in a multi-thread application
        /// </summary>
        protected static DbSafeSyncTable Database;

        /// <summary>
        /// The code value which depicts that an entry has been deleted
        /// </summary>
        protected readonly int DeleteCodeValue = new SyncStatus(SyncStatusEnum.REMOVE_FROM_SYNC_TABLE).ToInt();

        /// <summary>
        /// Gets a new entry object with the specified parameters
        /// </summary>
        /// <param name="uuid">The UUID to use</param>
        /// <param name="syncStamp">The timestamp of the synchronisation as ticks [100-nanosecond intervals since 00:00:00 on 1 January 0001]</param>
        /// <param name="syncStatus">The <see cref="SyncStatus"/> object to use</param>
        /// <param name="connection">The open database connection</param>
        /// <returns></returns>
        protected abstract DbSyncTableEntryBase GetNewEntry(string uuid, long syncStamp, SyncStatus syncStatus, SQLiteConnection connection);
        protected abstract DbSyncTableEntryBase GetNewEntry(string uuid, SQLiteConnection connection);

        /// <summary>
        /// Get the name of the table used
        /// </summary>
        /// <returns>The name of the table to use</returns>
        protected abstract string GetTableName();

        /// <summary>
        /// Initializes a new database base object
        /// </summary>
        protected DbSyncTableBase()
        {
        }

        protected static readonly object SyncLock = new object();
        protected static readonly object SyncStatusLock = new object();

        /// <summary>
        /// Creates the database schema
        /// </summary>
        /// <param name="connection">The connection to the database to create the schema in</param>
        protected static void CreateSchema(SQLiteConnection connection)
        {
            connection.EnsureConnected();
            
            // The embedded resource may hold several statements; ExecuteScalar runs the whole
            // script text.
            var schema = ResourceHelper.ReadResource("SafeLib.Database.DbSchemePwSync");

            using (var sqLiteCommand = connection.CreateCommand())
            {
                sqLiteCommand.CommandType = CommandType.Text;
                sqLiteCommand.CommandText = schema;
                sqLiteCommand.ExecuteScalar();
            }
        }

        /// <summary>
        /// Adds a new database - Entry Password
        /// </summary>
        /// <param name="uuid">Uuid of Table</param>
        /// <param name="safe">Safe object reference</param>
        /// <param name="syncId">The optional time stamp for the sync runtime to use or null if not defined. This stamp will be used for the new entry to create and will be identical to that in pwdata.</param>
        public void AddNewEntry(string uuid, Safe safe, long syncId = 0)
        {
            // A syncId of zero or less means none was given, so the current NIST time in ticks is
            // used instead.
            var dbSyncTableEntryBase = GetNewEntry(uuid, syncId > 0 ? syncId : NistDateTimeHelper.Now.Ticks, new SyncStatus(SyncStatusEnum.NEW), Connection);
            dbSyncTableEntryBase.Flush();
            safe.InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.CLOUD_STATUS_UPDATED, safe));
        }

        protected DbSyncTableEntryBase GetEntryWithUuid(string uuid)
        {
            // Throws instead of returning null, so the null checks in callers never take effect.
            DbSyncTableEntryBase syncTableEntry = GetNewEntry(uuid, Connection);
            if (syncTableEntry.Exists) return syncTableEntry;
            throw new ApmException("No Safe Sync Table entry found.", ApmErrorType.DatabaseException);
        }

        public void Update(string uuid, Safe safe)
        {
            var syncTableEntry = GetEntryWithUuid(uuid);
            syncTableEntry.Update();

            safe.InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.CLOUD_STATUS_UPDATED, safe));
        }

        public void Delete(string uuid, Safe safe)
        {
            var syncTableEntry = GetEntryWithUuid(uuid);
            if (syncTableEntry == null) return;
            // Listeners are notified once the row is marked deleted.
            syncTableEntry.Delete();
            safe.InvokeSafeDataUpdated(new SafeDataUpdatedEventArgs(SafeDataEventType.CLOUD_STATUS_UPDATED, safe));
        }

        public SyncStatus GetSyncStatus(string uuid)
        {
            var syncTableEntry = GetEntryWithUuid(uuid);
            return new SyncStatus(syncTableEntry.Status);
        }

        public void SetSyncStatus(string uuid, SyncStatus value)
        {
            var syncTableEntry = GetEntryWithUuid(uuid);
            syncTableEntry.Status = value;

            // Setting any status also purges every row already marked for removal, including this
            // one if it was just given that code.
            Cleanup();
        }

        private void Cleanup()
        {
            Connection.EnsureConnected();

            // The code is an integer produced in code, not user input; LIKE with no wildcards
            // behaves as equality here.
            string cmdText = "DELETE FROM " + GetTableName() + " WHERE status LIKE '" + DeleteCodeValue + "';";
            using (var cmd = new SQLiteCommand(cmdText, Connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        public long GetSyncId(string uuid)
        {
            var syncTableEntry = GetEntryWithUuid(uuid);
            return syncTableEntry.SyncStamp;
        }
    }
}
