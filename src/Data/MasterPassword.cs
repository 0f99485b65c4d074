/*
 * Turns a password into a chained hash and uses that hash as the key for all string and
 * secure-string encryption and decryption. Each character is fed to Add, which rehashes the
 * running value, so the final hash depends on every character and its order. Instance methods need
 * that hash built first, through Add or SetPassword. The static helpers create a short-lived
 * instance, feed it the password's characters, run one operation, and let Dispose drop the hash.
 * Character arrays taken from secure strings are cleared once consumed.
 */
using System;
using System.Security;
using Help;
using SafeLib.Helpers;
using AbSecurePassword;

namespace SafeLib.Data
{
    public class MasterPassword : IDisposable
    {
        /// <summary>
        /// Running hash of every character added so far; null until the first Add and again after
        /// Dispose.
        /// </summary>
        private string _passwordHash;

        public void Dispose()
        {
            CleanHash();
        }

        private void CleanHash()
        {
            // Assigns a literal to the field, then sets it to null, so later calls see no hash.
            _passwordHash = "2idauiapoudapioudiope3u2q1iejidahfpoaSIODEasda";
            _passwordHash = null;
        }

        /// <summary>
        /// Prepends the character to the current hash and hashes the result. Example: after 'a' the
        /// value is the hash of "a" (a char plus a null string concatenates to "a"). After 'b' it
        /// is the hash of "b" followed by that first hash.
        /// </summary>
        public void Add(char c)
        {
            _passwordHash = AesHelper.GetHashString(c + _passwordHash ?? "");
        }

        public string GetHashValue()
        {
            return _passwordHash;
        }

        public string Encrypt(string plainText)
        {
            // The arguments after the hash are identical in every Encrypt and Decrypt call in this
            // class, so the hash built by Add is the only input that differs per instance.
            return AesHelper.Encrypt(plainText, _passwordHash, "Encoding.UTF8.GetBytes(salt)", "SHA1", 2,
                                    "OFRna73m*aze01xY", 256);
        }

        public string Encrypt(char[] characters)
        {
            // The finally block clears the caller's array even if encryption throws, so callers
            // must not reuse the array after this call.
            try
            {
                return AesHelper.Encrypt(characters, _passwordHash, "Encoding.UTF8.GetBytes(salt)", "SHA1", 2,
                                    "OFRna73m*aze01xY", 256);                        
            }
            finally
            {
                SecureTextBoxHelper.ClearArray(characters);
            }
        }

        /// <summary>
        /// Does not reset the hash first, so calling this on an instance that already has
        /// characters chains the new ones onto the existing hash.
        /// </summary>
        public void SetPassword(Password password)
        {
            var charArray = password.GetCharArray();
            foreach (var c in charArray)
                Add(c);
            SecureTextBoxHelper.ClearArray(charArray);
            charArray = null;
        }

        /// <summary>
        /// The ref only refers to the argument variable, and this method never assigns it.
        /// </summary>
        public string Decrypt(ref string cipherText)
        {
            return AesHelper.Decrypt(cipherText, _passwordHash, "Encoding.UTF8.GetBytes(salt)", "SHA1", 2,
                                    "OFRna73m*aze01xY", 256);
        }

        public ApmSecureString Decrypt(ref ApmSecureString cipherText)
        {
            return AesHelper.Decrypt(cipherText, _passwordHash, "Encoding.UTF8.GetBytes(salt)", "SHA1", 2,
                                    "OFRna73m*aze01xY", 256);
        }

        public SecureString DecryptToSecureString(string cipherText)
        {
            return AesHelper.DecryptToSecureString(cipherText, _passwordHash, "Encoding.UTF8.GetBytes(salt)", "SHA1", 2,
                                    "OFRna73m*aze01xY", 256);
        }

        public static ApmSecureString Decrypt(ApmSecureString cipherText, Password password)
        {
            // A null password returns the cipher text unchanged instead of decrypting it.
            if (password == null)
                return cipherText;
            // The using block disposes the temporary instance, which clears its hash once the
            // decrypted value has been returned.
            using (var masterPassword = new MasterPassword())
            {
                var charArray = SecureTextBoxHelper.GetCharArrayOfSecureString(password.PasswordString);
                foreach (var c in charArray)
                    masterPassword.Add(c);
                SecureTextBoxHelper.ClearArray(charArray);
                return masterPassword.Decrypt(ref cipherText);
            }
        }

        public static string Decrypt(string cipherText, Password password)
        {
            // Same null rule as the ApmSecureString overload: with no password the input comes
            // back unchanged.
            if (password == null)
                return cipherText;
            using (var masterPassword = new MasterPassword())
            {
                var charArray = SecureTextBoxHelper.GetCharArrayOfSecureString(password.PasswordString);
                foreach (var c in charArray)
                    masterPassword.Add(c);
                SecureTextBoxHelper.ClearArray(charArray);
                return masterPassword.Decrypt(ref cipherText);
            }
        }

        /// <summary>
        /// Decrypts the cipher text with the given password and returns the result as a secure string.
        /// </summary>
        public static SecureString DecryptAndCopyIntoSecureString(string cipherText, Password password)
        {
            // With no password the result is a new empty SecureString rather than the cipher text.
            if (password == null)
                return new SecureString();
            
            using (var masterPassword = new MasterPassword())
            {
                var charArray = SecureTextBoxHelper.GetCharArrayOfSecureString(password.PasswordString);
                foreach (var c in charArray)
                    masterPassword.Add(c);
                SecureTextBoxHelper.ClearArray(charArray);
                return masterPassword.DecryptToSecureString(cipherText);
            }
        }

        public static string Encrypt(string plainText, Password password)
        {
            // SetPassword builds the hash from the password's characters. The encryption call goes
            // through the string's Encrypt with this instance, before disposal clears the hash.
            using (var masterPassword = new MasterPassword())
            {
                masterPassword.SetPassword(password);
                return plainText.Encrypt(masterPassword);                                                                
            }            
        }

        public static string Encrypt(Password planinPassord, Password safePassword)
        {
            using (var masterPassword = new MasterPassword())
            {
                masterPassword.SetPassword(safePassword);
                // Password.Encrypt extracts the characters and passes them to Encrypt(char[]),
                // which clears them afterwards.
                return planinPassord.Encrypt(masterPassword);
            } 
        }

        public static string Encrypt(ApmSecureString secureString, Password safePassword)
        {
            // Wraps the secure string as a Password, sharing its SecureString rather than copying
            // it, then reuses the Password-to-Password overload.
            var pass = Password.Parse(secureString);
            return Encrypt(pass, safePassword);
        }

        public string Encrypt(ApmSecureString plainText)
        {
            // Starts as an empty array so the finally block always has something to clear, even if
            // extraction throws.
            var charArray = new char[] {};
            try
            {
                charArray = SecureTextBoxHelper.GetCharArrayOfSecureString(plainText.SecureString);
                return AesHelper.Encrypt(charArray, _passwordHash, "Encoding.UTF8.GetBytes(salt)", "SHA1", 2,
                                    "OFRna73m*aze01xY", 256);

            }
            finally
            {
                SecureTextBoxHelper.ClearArray(charArray);
            }
        }

    }
}
