/*
 * Five event kinds, from password list updates to cloud status changes.
 */
namespace SafeLib.Data
{
    public enum SafeDataEventType
    {
        PASSWORD_LIST_UPDATED,
        IMAGE_INDEX_UPDATED,
        SAFE_DELETED,
        PASSWORD_CATEGORY_UPDATED,
        CLOUD_STATUS_UPDATED
    }
}
