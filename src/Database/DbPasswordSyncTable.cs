/*
 * Tracks the synchronisation state of password entries in the syncpasswordinfo table, one row per
 * pwdata id with a stamp and a status code. It builds DbPasswordSyncTableEntry objects for the
 * base class and summarises the whole table into a single status. It also lists entries marked for
 * deletion and inserts replacement rows when a password has no sync stamp. Rows set to
 * REMOVE_FROM_SYNC_TABLE are purged the next time the summary is computed.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Help;
using SafeLib.Data;
using SafeLib.Helpers;
using Log.Exceptions;
using Log.Logger;

namespace SafeLib.Database
{
    class DbPasswordSyncTable : DbSyncTableBase
    {
        /// <summary>
        /// Integer code of the DELETE status, computed once per instance for the query in
        /// GetPasswordEntriesWithDeleteSyncState.
        /// </summary>
        private readonly int _deleteStatusId = new SyncStatus(SyncStatusEnum.DELETE).ToInt();

        internal DbPasswordSyncTable(SQLiteConnection connection)
        {
            Connection = connection;
        }

        protected override DbSyncTableEntryBase GetNewEntry(string uuid, long syncStamp, SyncStatus syncStatus, SQLiteConnection connection)
        {
            return new DbPasswordSyncTableEntry(uuid, syncStamp, new SyncStatus(SyncStatusEnum.NEW), Connection);
        }

        protected override DbSyncTableEntryBase GetNewEntry(string uuid, SQLiteConnection connection)
        {
            return new DbPasswordSyncTableEntry(uuid, Connection);
        }

        protected override string GetTableName()
        {
            return "syncpasswordinfo";
        }

        /// <summary>
        /// Reports UPDATE as soon as any row is DELETE, NEW or UPDATE, and SYNC otherwise,
        /// including for an empty table; for example, statuses SYNC, SYNC, NEW give UPDATE. The
        /// lock is static in the base class, so every sync table instance shares it.
        /// </summary>
        public SyncStatus GetSyncStatus()
        {
            lock (SyncStatusLock)
            {
                var statusList = GetStatusList();
                foreach (var syncStatus in statusList)
                {
                    switch (syncStatus.Status)
                    {
                        case SyncStatusEnum.DELETE:
                        case SyncStatusEnum.NEW:
                        case SyncStatusEnum.UPDATE:
                            return new SyncStatus(SyncStatusEnum.UPDATE);
                    }
                }

                return new SyncStatus(SyncStatusEnum.SYNC);
            }
        }

        private IList<SyncStatus> GetStatusList()
        {
            // Purging first keeps rows already marked for removal from counting in the summary.
            DeleteRemovableItems();

            IList<SyncStatus> result = new List<SyncStatus>();
            Connection.EnsureConnected();
            const string queryCmd = "SELECT status FROM syncpasswordinfo;";
            using (var cmd = new SQLiteCommand(queryCmd, Connection))
            {
                using (var dataReader = cmd.ExecuteReader())
                {
                    if (dataReader == null) throw new ApmException("No data reader (==null)", ApmErrorType.DatabaseException);
                    if (dataReader.HasRows)
                    {
                        while (dataReader.Read())
                        {
                            var statusVal = dataReader.GetInt32(0);
                            result.Add(new SyncStatus(statusVal));
                        }
                    }
                }
            }

            return result;
        }

        private void DeleteRemovableItems()
        {
            Connection.EnsureConnected();
            const string cmdText = "DELETE FROM syncpasswordinfo WHERE status = @statusid;";
            using (var cmd = new SQLiteCommand(cmdText, Connection))
            {
                var syncStatus = new SyncStatus(SyncStatusEnum.REMOVE_FROM_SYNC_TABLE);
                cmd.Parameters.Add(new SQLiteParameter("@statusid", syncStatus.ToInt()));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the pwdataid of each row whose status equals DELETE, as a fully read list that
        /// is empty when none match.
        /// </summary>
        public IEnumerable<string> GetPasswordEntriesWithDeleteSyncState()
        {
            IList<string> result = new List<string>();

            Connection.EnsureConnected();
            const string cmdText = "SELECT pwdataid FROM syncpasswordinfo WHERE status = @statusid;";
            using (var cmd = new SQLiteCommand(cmdText, Connection))
            {
                cmd.Parameters.Add(new SQLiteParameter("@statusid", _deleteStatusId));
                using (var dataReader = cmd.ExecuteReader())
                {
                    if (dataReader == null) throw new ApmException("No data reader (==null)", ApmErrorType.DatabaseException);
                    if (dataReader.HasRows)
                    {
                        while (dataReader.Read())
                        {
                            var entry = dataReader.GetString(0);
                            result.Add(entry);
                        }
                    }
                }
            }

            return result;
        }

        public void SetPasswordSyncStatusToDeleted(string passwordUuid)
        {
            var syncTableEntry = GetEntryWithUuid(passwordUuid);
            if (syncTableEntry == null) return;
            // The row is not deleted here; it stays until GetStatusList purges rows with this code
            // during the next GetSyncStatus.
            syncTableEntry.Status = new SyncStatus(SyncStatusEnum.REMOVE_FROM_SYNC_TABLE);
        }

        public void SetSyncId(string uuid, long value)
        {
            var syncTableEntry = GetEntryWithUuid(uuid);
            // Throws through GetEntryWithUuid when the uuid has no row. The new stamp is written
            // to the database before it is cached.
            syncTableEntry.SyncStamp = value;
        }

        public void RenewSyncTableTimeStampForPwDataEntry(string id)
        {
            // Logs, then inserts a fresh NEW row for the id stamped with the current ticks from
            // NistDateTimeHelper. It does not look for or replace an existing row.
            ErrorHandler.LogErrorMessage("No syncid for the pwdata entry '" + id + " found. Creating a new timestamp.");
            var newEntry = GetNewEntry(id, NistDateTimeHelper.Now.Ticks, new SyncStatus(SyncStatusEnum.NEW), Connection);
            newEntry.Flush();
        }
    }
}
