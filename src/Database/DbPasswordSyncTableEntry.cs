/*
 * Inserts password sync rows into syncpasswordinfo and names the pwdataid column, so the base
 * class can look rows up by password uuid.
 */
using System.Data.SQLite;
using Help;
using SafeLib.Data;
using SafeLib.Helpers;
using Log.Exceptions;

namespace SafeLib.Database
{
    class DbPasswordSyncTableEntry : DbSyncTableEntryBase
    {
        /// <summary>
        /// Lookup form: the stamp and status stay unset and are loaded lazily by the base class, so
        /// this form suits reading and updating existing rows, not Flush.
        /// </summary>
        public DbPasswordSyncTableEntry(string entryUuid, SQLiteConnection connection)
        {
            _entryUuid = entryUuid;
            Connection = connection;
        }

        public DbPasswordSyncTableEntry(string entryUuid, long syncStamp, SyncStatus status, SQLiteConnection connection)
        {
            _entryUuid = entryUuid;
            _syncStamp = syncStamp;
            _status = status;
            Connection = connection;
        }

        protected override string GetTableName()
        {
            return "syncpasswordinfo";
        }

        protected override string GetEntryIdFieldName()
        {
            return "pwdataid";
        }

        /// <summary>
        /// Writes inside its own transaction with a freshly generated row id. _status must already
        /// be set. The new id is not copied into _id or _exists, so a later Exists check queries it
        /// back.
        /// </summary>
        internal override void Flush()
        {
            string queryCmd = "INSERT INTO " + GetTableName()
                                    + @" (id, pwdataid, syncstamp, status) VALUES (@id, @pwdataid, @syncstamp, @status);";

            using (var transaction = Connection.BeginTransaction())
            {
                using (var cmd = new SQLiteCommand(queryCmd, Connection))
                {
                    var uniqueId = UniqueIdGenerator.Instance.GetBase32UniqueId();
                    cmd.Parameters.Add(new SQLiteParameter("@id", uniqueId));
                    cmd.Parameters.Add(new SQLiteParameter("@pwdataid", _entryUuid));
                    cmd.Parameters.Add(new SQLiteParameter("@syncstamp", _syncStamp));
                    cmd.Parameters.Add(new SQLiteParameter("@status", _status.ToInt()));

                    cmd.ExecuteNonQuery();
                }

                SqLiteConnectionExtension.Commit(transaction);
            }
        }
    }
}
