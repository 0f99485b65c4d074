/*
 * Two URI kinds; UNDEFINED is first, so it is the default value 0.
 */
namespace SafeLib.Database
{
    public enum UriType
    {
        UNDEFINED,

        URI
    }
}
