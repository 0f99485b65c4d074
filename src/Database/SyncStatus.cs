/*
 * Holds one record's sync state, converts it to and from an integer code, and moves it to a new
 * state when the record is edited or deleted. Callers create it from an enum value, an integer
 * code or another instance. They then call DataUpdated or DataDeleted as the data changes, and
 * store the result through ToInt.
 */
using System;

namespace SafeLib.Database
{
    public class SyncStatus
    {
        public SyncStatusEnum Status { get; private set; }

        public SyncStatus(SyncStatusEnum status)
        {
            Status = status;
        }

        /// <summary>
        /// Codes outside 0 to 3 throw NotSupportedException, because ToStatus handles only those
        /// four.
        /// </summary>
        public SyncStatus(int statusValue)
        {
            Status = ToStatus(statusValue);
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="other">Other sync status object</param>
        public SyncStatus(SyncStatus other)
        {
            // Only the enum value is copied, so a null argument throws NullReferenceException.
            Status = other.Status;
        }

        /// <summary>
        /// Maps 0 to NEW, 1 to UPDATE, 2 to DELETE and 3 to SYNC; for example, 2 gives DELETE. Any
        /// other value, including 4 or -1, throws.
        /// </summary>
        internal static SyncStatusEnum ToStatus(int statusValue)
        {
            switch (statusValue)
            {
                case 0:
                    return SyncStatusEnum.NEW;
                case 1:
                    return SyncStatusEnum.UPDATE;
                case 2:
                    return SyncStatusEnum.DELETE;
                case 3:
                    return SyncStatusEnum.SYNC;
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reverses ToStatus and also maps REMOVE_FROM_SYNC_TABLE to 4; an enum value not listed
        /// here throws.
        /// </summary>
        internal int ToInt()
        {
            switch (Status)
            {
                case SyncStatusEnum.NEW:
                    return 0;
                case SyncStatusEnum.UPDATE:
                    return 1;
                case SyncStatusEnum.DELETE:
                    return 2;
                case SyncStatusEnum.SYNC:
                    return 3;
                case SyncStatusEnum.REMOVE_FROM_SYNC_TABLE:
                    return 4;
            }
            throw new NotSupportedException();
        }

        ///  <summary>
        /// State machine for data update
        ///  </summary>
        internal void DataUpdated()
        {
            // Only SYNC changes on update, becoming UPDATE; every other listed state keeps its
            // value, and unlisted enum values throw.
            switch (Status)
            {
                case SyncStatusEnum.NEW:
                    Status = SyncStatusEnum.NEW;
                    break;
                case SyncStatusEnum.UPDATE:
                    Status = SyncStatusEnum.UPDATE;
                    break;
                case SyncStatusEnum.DELETE:
                    Status = SyncStatusEnum.DELETE;
                    break;
                case SyncStatusEnum.SYNC:
                    Status = SyncStatusEnum.UPDATE;
                    break;
                case SyncStatusEnum.REMOVE_FROM_SYNC_TABLE:
                    Status = SyncStatusEnum.REMOVE_FROM_SYNC_TABLE;
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        ///  <summary>
        /// State machine for data delete
        ///  </summary>
        internal void DataDeleted()
        {
            // NEW becomes REMOVE_FROM_SYNC_TABLE, UPDATE and SYNC become DELETE, and DELETE and
            // REMOVE_FROM_SYNC_TABLE keep their values.
            switch (Status)
            {
                case SyncStatusEnum.NEW:
                    Status = SyncStatusEnum.REMOVE_FROM_SYNC_TABLE;
                    break;
                case SyncStatusEnum.UPDATE:
                    Status = SyncStatusEnum.DELETE;
                    break;
                case SyncStatusEnum.DELETE:
                    Status = SyncStatusEnum.DELETE;
                    break;
                case SyncStatusEnum.SYNC:
                    Status = SyncStatusEnum.DELETE;
                    break;
                case SyncStatusEnum.REMOVE_FROM_SYNC_TABLE:
                    Status = SyncStatusEnum.REMOVE_FROM_SYNC_TABLE;
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
