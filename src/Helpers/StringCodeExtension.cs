/*
 * Lets a string be encrypted as str.Encrypt(password), delegating to MasterPassword.Encrypt.
 */
using SafeLib.Data;

namespace SafeLib.Helpers
{
    internal static class StringCodeExtension
    {
        public static string Encrypt(this string str, MasterPassword password)
        {
            return password.Encrypt(str);
        }
    }
}
