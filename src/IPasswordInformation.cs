using System;
using Help;
using SafeLib.Database;
using SafeLib.Data;

namespace SafeLib
{
    /// <summary>
    /// One stored entry. Title, Name, Comment, Password, UserName and CategoryName are the readable
    /// forms. The Encrypted* members hold the stored forms, which the members' own comments say are
    /// for reading only. Deletion comes from IDeletableItem.
    /// </summary>
    public interface IPasswordInformation : IDeletableItem
    {
        /// <summary>
        /// Occurs when [object updated].
        /// </summary>
        event EventHandler ObjectUpdated;

        /// <summary>
        /// Gets the database title.
        /// </summary>
        /// <value>
        /// The database title.
        /// </value>
        string Title { get; set; }

        /// <summary>
        /// Gets or sets the database name.
        /// </summary>
        /// <value>
        /// The database name.
        /// </value>
        ApmSecureString Name { get; set; }

        /// <summary>
        /// Gets the comment.
        /// </summary>
        /// <value>
        /// The comment.
        /// </value>
        string Comment { get; set; }

        /// <summary>
        /// Gets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        Password Password { get; set; }

        /// <summary>
        /// Unlike Title and Comment, UserName uses ApmSecureString. Its encrypted counterpart,
        /// EncryptedUserName, has no setter.
        /// </summary>
        ApmSecureString UserName { get; set; }
        string CategoryName { get; set; }
        Safe Safe { get; }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        string Id { get;}

        /// <summary>
        /// Gets the synchronize id.
        /// </summary>
        /// <value>
        /// The synchronize id.
        /// </value>
        long SyncId { get; }

        /// <summary>
        /// Gets the synchronize status.
        /// </summary>
        /// <value>
        /// The synchronize status.
        /// </value>
        SyncStatus SyncStatus { get; }

        /// <summary>
        /// The linked user, address and category records, each carrying its own uuid separate from
        /// this entry's Id.
        /// </summary>
        IUserItem User { get; }
        IUriItem Uri { get; }
        ICategoryItem Category { get; }

        /// <summary>
        /// Gets the encrypted password: use for read-only purpose.
        /// </summary>
        /// <value>
        /// The encrypted password.
        /// </value>
        string EncryptedPassword { get; set; }

        /// <summary>
        /// Gets the encrypted title: use for read-only purpose.
        /// </summary>
        /// <value>
        /// The encrypted title.
        /// </value>
        string EncryptedTitle { get; set; }

        /// <summary>
        /// Gets the encrypted comment: use for read-only purpose.
        /// </summary>
        /// <value>
        /// The encrypted comment.
        /// </value>
        string EncryptedComment { get; set; }

        /// <summary>
        /// Gets the encrypted user: use for read-only purpose.
        /// </summary>
        /// <value>
        /// The encrypted user.
        /// </value>
        string EncryptedUserName { get; }

        /// <summary>
        /// Gets the encrypted category: use for read-only purpose.
        /// </summary>
        /// <value>
        /// The encrypted category.
        /// </value>
        string EncryptedCategoryName { get; }

        /// <summary>
        /// Merges the specified other password.
        /// </summary>
        /// <param name="otherPassword">The other password.</param>
        void Merge(IPasswordInformation otherPassword);

        /// <summary>
        /// Sets the status to sync.
        /// </summary>
        void SetStatusToSync();

        /// <summary>
        /// Sets the status to new.
        /// </summary>
        void SetStatusToNew();
    }
}
