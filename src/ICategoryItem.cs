namespace SafeLib
{
    /// <summary>
    /// Category as referenced from an entry: its uuid, and its title only in encrypted form.
    /// </summary>
    public interface ICategoryItem
    {
        /// <summary>
        /// Gets the database uuid.
        /// </summary>
        /// <value>
        /// The database uuid.
        /// </value>
        string Uuid { get; }

        /// <summary>
        /// Gets the encrypted database title.
        /// </summary>
        /// <value>
        /// The encrypted database title.
        /// </value>
        string EncryptedTitle { get; }
    }
}
