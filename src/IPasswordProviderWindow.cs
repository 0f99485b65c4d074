using SafeLib.Data;

namespace SafeLib
{
    /// <summary>
    /// Window that supplies a password. IsPasswordOk tells whether Password is to be used once
    /// ShowDialog has returned.
    /// </summary>
    public interface IPasswordProviderWindow
    {
        /// <summary>
        /// Gets the password.
        /// </summary>
        /// <value>
        /// The password.
        /// </value>
        Password Password { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is password ok.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is password ok; otherwise, <c>false</c>.
        /// </value>
        bool IsPasswordOk { get; }

        /// <summary>
        /// Shows the dialog.
        /// </summary>
        void ShowDialog();
    }
}
