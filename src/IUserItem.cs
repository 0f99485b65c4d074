namespace SafeLib
{
    /// <summary>
    /// User record: the name is exposed only in encrypted form, while Email is a plain string.
    /// </summary>
    public interface IUserItem
    {
        /// <summary>
        /// Gets the database name.
        /// </summary>
        /// <value>
        /// The database name.
        /// </value>
        string EncrypedName { get; }

        /// <summary>
        /// Gets the database uuid.
        /// </summary>
        /// <value>
        /// The database uuid.
        /// </value>
        string Uuid { get; }

        /// <summary>
        /// Gets the email.
        /// </summary>
        /// <value>
        /// The email.
        /// </value>
        string Email { get; }
    }
}
