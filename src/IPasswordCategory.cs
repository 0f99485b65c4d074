namespace SafeLib
{
    /// <summary>
    /// Category seen through its plain title, whereas ICategoryItem exposes only the encrypted one.
    /// </summary>
    public interface IPasswordCategory
    {
        /// <summary>
        /// Gets the database title.
        /// </summary>
        /// <value>
        /// The database title.
        /// </value>
        string Title { get; }
    }
}
