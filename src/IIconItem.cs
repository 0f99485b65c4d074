using SafeLib.Database;
using Help;
using SafeLib.Data;

namespace SafeLib
{
    /// <summary>
    /// Icon record with uuid and name. It points to an IUriItem whose Icon points back, so the two
    /// can refer to each other.
    /// </summary>
    public interface IIconItem
    {
        /// <summary>
        /// Gets the database uuid.
        /// </summary>
        /// <value>
        /// The database uuid.
        /// </value>
        string Uuid { get; }

        /// <summary>
        /// Gets the database name.
        /// </summary>
        /// <value>
        /// The database name.
        /// </value>
        string Name { get; }

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>
        /// The URI.
        /// </value>
        IUriItem  Uri { get; }
    }
}
