using SafeLib.Database;
using Help;

namespace SafeLib
{
    /// <summary>
    /// Stored address plus its icon. Address holds the readable form as ApmSecureString, and
    /// EncryptedAddress the stored one. Icon is the only settable member. DocumentType is a plain
    /// int, not UriType.
    /// </summary>
    public interface IUriItem
    {
        /// <summary>
        /// Gets the database uuid.
        /// </summary>
        /// <value>
        /// The database uuid.
        /// </value>
        string Uuid { get; }

        /// <summary>
        /// Gets the type of the document.
        /// </summary>
        /// <value>
        /// The type of the document.
        /// </value>
        int DocumentType { get; }

        /// <summary>
        /// Gets the address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        ApmSecureString Address { get; }

        /// <summary>
        /// Gets or sets the icon.
        /// </summary>
        /// <value>
        /// The icon.
        /// </value>
        IIconItem Icon { get; set; }

        /// <summary>
        /// Gets the encrypted address.
        /// </summary>
        /// <value>
        /// The encrypted address.
        /// </value>
        string EncryptedAddress { get; }
    }
}
