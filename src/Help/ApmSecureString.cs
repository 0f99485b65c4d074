using System.Collections.Generic;
using System.Security;
using AbSecurePassword;

namespace Help
{
    /// <summary>
    /// Text kept in a SecureString. Callers say whether it holds stored (encrypted) or readable
    /// text; the text itself is kept the same way in both cases.
    /// </summary>
    public class ApmSecureString
    {
        public SecureString SecureString { get; } = new SecureString();

        public ApmSecureString(IEnumerable<char> text, bool isEncrypted)
        {
            foreach (var c in text)
                SecureString.AppendChar(c);
        }

        public ApmSecureString(string text, bool isEncrypted) : this((IEnumerable<char>)text, isEncrypted)
        {
        }

        public ApmSecureString(string text) : this(text, false)
        {
        }

        public override string ToString()
        {
            return new string(SecureTextBoxHelper.GetCharArrayOfSecureString(SecureString));
        }
    }
}
