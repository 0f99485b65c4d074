/*
 * Five sync states whose implicit values run from 0 (NEW) to 4.
 */
namespace SafeLib.Database
{
    public enum SyncStatusEnum
    {
        NEW,
        UPDATE,
        DELETE,
        SYNC,
        REMOVE_FROM_SYNC_TABLE
    }
}
