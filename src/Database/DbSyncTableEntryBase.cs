/*
 * Base for a row in a sync table keyed by an entry uuid; subclasses supply the table name, the
 * uuid column name and the insert. Id, SyncStamp and Status are loaded on first use through the
 * connection helpers and then cached, and their setters write the row before updating the cache.
 * Update and Delete stamp the row with the current time and advance its status.
 */
using System.Data.SQLite;
using Help;
using SafeLib.Helpers;
using Log.Exceptions;
using Log.Logger;

namespace SafeLib.Database
{
    abstract class DbSyncTableEntryBase
    {
        protected string _entryUuid;

        protected long _syncStamp;
        protected SyncStatus _status;
        protected SQLiteConnection Connection;

        protected string _id;
        protected bool _exists;

        protected DbSyncTableEntryBase()
        {
        }

        public long SyncStamp
        {
            get
            {
                // A stamp of zero or less counts as not loaded, so a stored 0 is queried again on
                // every read.
                if (_syncStamp <= 0)
                {
                    return _syncStamp = QuerySyncStamp();
                }
                return _syncStamp;
            }
            internal set
            {
                UpdateSyncStamp(value);
                _syncStamp = value;
            }
        }

        internal SyncStatus Status
        {
            get { return _status ?? (_status = QueryStatus()); }
            set
            {
                UpdateStatus(value);
                _status = value;
            }
        }

        public bool Exists
        {
            get
            {
                // Only a positive result is cached, so a miss is queried again next time. A
                // DatabaseException, which QueryIdByEntryUuid raises for a missing row, returns
                // false silently; other failures are logged and also give false.
                if(_exists) return true;
                try
                {
                    _id = QueryIdByEntryUuid(_entryUuid);
                    _exists = !string.IsNullOrEmpty(_id);
                    return _exists;
                }
                catch (ApmException e)
                {
                    if (e.ErrorType == ApmErrorType.DatabaseException) return false;
                    ErrorHandler.LogException(e);
                    return false;
                }
                catch (System.Exception e)
                {
                    ErrorHandler.LogException(e);
                    return false;
                }
            }
        }

        protected string Id
        {
            get { return _id ?? (_id = QueryIdByEntryUuid(_entryUuid)); }
        }

        protected string QueryIdByEntryUuid(string entryUuid)
        {
            Connection.EnsureConnected();
            // LIKE matching means the uuid compares case-insensitively for ASCII letters and any %
            // or _ in it acts as a wildcard. ExecuteScalar takes the first matching row.
            string queryCmd = "SELECT id FROM " + GetTableName() + " WHERE " + GetEntryIdFieldName() + " LIKE @uuid;";

            using (var cmd = new SQLiteCommand(queryCmd, Connection))
            {
                cmd.Parameters.Add(new SQLiteParameter("@uuid", entryUuid));
                var result = cmd.ExecuteScalar();
                if (result == null) throw new ApmException("Can't find id: '" + queryCmd + "'", ApmErrorType.DatabaseException);
                return result.ToString();
            }
        }

        protected long QuerySyncStamp()
        {
            return Connection.QueryLong(GetTableName(), "syncstamp", Id);
        }

        protected SyncStatus QueryStatus()
        {
            var statusVal = Connection.QueryInt(GetTableName(), "status", Id);
            return new SyncStatus(statusVal);
        }

        protected void UpdateStatus(SyncStatus value)
        {
            Connection.UpdateValue(GetTableName(), "status", value.ToInt(), Id);
        }

        protected void UpdateSyncStamp(long value)
        {
            Connection.UpdateValue(GetTableName(), "syncstamp", value, Id);
        }

        internal abstract void Flush();

        /// <summary>
        /// Updates the entry by setting the sync time to now and the sync state to updated
        /// </summary>
        public void Update()
        {
            var now = NistDateTimeHelper.Now;
            SyncStamp = now.Ticks;
            // Reading Status loads it if not cached. DataUpdated is called on that same cached
            // object, and its ToInt is then written to the status column directly rather than
            // through the Status setter.
            Status.DataUpdated();
            Connection.UpdateValue(GetTableName(), "status", Status.ToInt(), Id);
        }

        public void Delete()
        {
            var now = NistDateTimeHelper.Now;
            // The stamp setter writes syncstamp to the row before the status change below.
            SyncStamp = now.Ticks;
            Status.DataDeleted();
            Connection.UpdateValue(GetTableName(), "status", Status.ToInt(), Id);
        }

        protected abstract string GetTableName();
        protected abstract string GetEntryIdFieldName();

    }
}
