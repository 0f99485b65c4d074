/*
 * Keeps the sync records of all safes in one SQLite file under the user's roaming application data
 * folder, separate from every safe file. Access goes through a lazily created, process-wide
 * instance. The entry objects it creates write to that same connection and to the syncsafeinfo
 * table.
 */
using System.IO;
using SafeLib.Helpers;
using System;
using System.Data.SQLite;

namespace SafeLib.Database {
    internal class DbSafeSyncTable : DbSyncTableBase {
        public static DbSafeSyncTable Instance
        {
            get
            {

                // Created under SyncLock so that concurrent first calls share one instance.
                lock( SyncLock ) {
                    return Database ?? (Database = new DbSafeSyncTable());
                }
            }
        }

        private DbSafeSyncTable() {
            string dbDirectory = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "Obrotia\\Secustar" );

            if(!Directory.Exists(dbDirectory))
                Directory.CreateDirectory(dbDirectory);

            var filePath = Path.Combine( dbDirectory, "dbsynctable.db3" );
            // Checked before the connection opens, because opening creates a missing file; only a
            // freshly created file gets the schema.
            var createSchema = !File.Exists( filePath );

            Connection = SqliteDatabase.CreateConnection( new Uri( filePath ) );

            if(createSchema)
                CreateSchema( Connection );
        }

        protected override DbSyncTableEntryBase GetNewEntry( string uuid, long syncStamp, SyncStatus syncStatus, SQLiteConnection connection ) {
            return new DbSafeSyncTableEntry( uuid, syncStamp, new SyncStatus(SyncStatusEnum.NEW), Connection );
        }

        protected override DbSyncTableEntryBase GetNewEntry( string uuid, SQLiteConnection connection ) {
            return new DbSafeSyncTableEntry( uuid, Connection );
        }

        protected override string GetTableName() {
            return "syncsafeinfo";
        }
    }
}
