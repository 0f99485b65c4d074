/*
 * One sync record of a safe in the syncsafeinfo table, holding the safe id, a sync stamp and a
 * status; Flush writes it as a new row.
 */
using SafeLib.Helpers;
using System.Data.SQLite;

namespace SafeLib.Database {
    internal class DbSafeSyncTableEntry : DbSyncTableEntryBase {

        public DbSafeSyncTableEntry( string entryUuid, long syncStamp, SyncStatus status, SQLiteConnection connection) {
            _entryUuid = entryUuid;
            _syncStamp = syncStamp;
            _status = status;
            Connection = connection;
        }

        /// <summary>
        /// Leaves the stamp and status unset, and Flush reads both, so entries that get flushed
        /// come from the first constructor.
        /// </summary>
        public DbSafeSyncTableEntry( string entryUuid, SQLiteConnection connection ) {
            Connection = connection;
            _entryUuid = entryUuid;
        }

        protected override string GetTableName() {
            return "syncsafeinfo";
        }

        protected override string GetEntryIdFieldName() {
            // Names the column that holds the safe id, the same column Flush fills from
            // _entryUuid.
            return "safeid";
        }

        internal override void Flush() {
            // Every call inserts a row with a newly generated id, so flushing twice gives two rows
            // for the same safe.
            string cmdString = "INSERT INTO " + GetTableName() + " (id, safeid, syncstamp, status) VALUES (@id, @safeid, @syncstamp, @status);";

            using( var transaction = Connection.BeginTransaction() ) {
                using( var command = new SQLiteCommand( cmdString, Connection ) ) {
                    var id = UniqueIdGenerator.Instance.GetBase32UniqueId();
                    command.Parameters.Add( new SQLiteParameter( "@id", id ) );
                    command.Parameters.Add( new SQLiteParameter( "@safeid", _entryUuid ) );
                    command.Parameters.Add( new SQLiteParameter( "@syncstamp", _syncStamp ) );
                    // The status is stored in its integer form.
                    command.Parameters.Add( new SQLiteParameter( "@status", _status.ToInt() ) );

                    command.ExecuteNonQuery();
                }

                SqLiteConnectionExtension.Commit( transaction );
            }
        }
    }
}
