/*
 * Encrypts text with Rijndael in CBC mode under a key derived from a password by
 * PasswordDeriveBytes, and decrypts Base64 cipher text back into a string, an ApmSecureString or a
 * SecureString. Every encrypt and decrypt path derives the key the same way from password, salt,
 * hash algorithm, iteration count and key size. Cipher text therefore only decrypts when all of
 * these and the initial vector match the values used to encrypt it. GetEncryptedPhrase and
 * GetDecryptedPhrase build on this to hide one character behind a fixed marker and to find which
 * of several password hashes opens it. GetHashString and GetCloudPasswordString produce Base64
 * SHA-1 digests.
 */
using AbSecurePassword;
using Help;
using Log.Exceptions;
using Log.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace SafeLib.Data
{
    public static class AesHelper
    {
        /// <summary>
        /// Marker appended after the hidden character; finding it at the end of a decryption is the
        /// only test GetDecryptedPhrase uses to accept a hash as the right one.
        /// </summary>
        private const string POSTFIX = @"++++++";
        // Encrypt
        public static string Encrypt(IEnumerable<char> plainText, string password,
            string salt = "Encoding.UTF8.GetBytes(salt)", string hashAlgorithm = "SHA1",
            int passwordIterations = 2, string initialVector = "OFRna73m*aze01xY", int keySize = 256)
        {
            // Convert strings into byte arrays.
            // Let us assume that strings only contain ASCII codes.
            // If strings include Unicode characters, use Unicode, UTF7, or UTF8 
            // encoding.
            byte[] initialVectorBytes = Encoding.UTF8.GetBytes(initialVector);
            // Salt and initial vector bytes are built from the same defaults in every method, so a
            // caller that overrides either when encrypting must pass the identical values when
            // decrypting.
            byte[] saltValueBytes = Encoding.UTF8.GetBytes(salt);

            // Convert plainText into a byte array
            // The characters are encoded together, so a surrogate pair becomes one UTF-8 sequence.
            var plainTextChars = plainText.ToArray();
            var plainTextListBytes = new List<byte>(Encoding.UTF8.GetBytes(plainTextChars));
            // The intermediate char array is handed to ClearArray as soon as its bytes have been
            // taken, so from here only the byte list carries the plain text.
            plainTextChars.ClearArray();

            // First, we must create a password, from which the key will be derived.
            // This password will be generated from the specified passphrase and 
            // salt value. The password will be created using the specified hash 
            // algorithm. Password creation can be done in several iterations.
            var derivedPassword = new PasswordDeriveBytes(password,
                saltValueBytes,
                hashAlgorithm,
                passwordIterations);

            // Use the password to generate pseudo-random bytes for the encryption
            // key. Specify the size of the key in bytes (instead of bits).
            byte[] keyBytes = derivedPassword.GetBytes(keySize / 8);
            // keySize is in bits and must be one Rijndael accepts (128, 192 or 256, giving 16, 24
            // or 32 key bytes) or CreateEncryptor throws; the block size stays at the default 128
            // bits, so the initial vector must encode to exactly 16 bytes.
            var symmetricKey = new RijndaelManaged();
            // Padding stays at its default (PKCS7), so output is always whole 16-byte blocks: 5
            // plain bytes give 16 cipher bytes and a 24-character Base64 string, and exactly 16
            // plain bytes give 32 cipher bytes because a full padding block is added.
            symmetricKey.Mode = CipherMode.CBC;
            byte[] cipherTextBytes = null;

            using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initialVectorBytes))
            {
                using (var memoryStream = new MemoryStream())
                {
                    byte[] plainTextBytes = plainTextListBytes.ToArray();

                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                        // FlushFinalBlock writes the padded last block into memoryStream; reading
                        // the stream before it would leave that block out and the result could not
                        // be decrypted.
                        cryptoStream.FlushFinalBlock();
                        cipherTextBytes = memoryStream.ToArray();
                        memoryStream.Close();
                        cryptoStream.Close();
                    }

                    // Clear releases the key material held by the Rijndael object once the
                    // transform has finished with it.
                    symmetricKey.Clear();

                    // Clear array
                    plainTextBytes.ClearArray();
                    plainTextListBytes.ClearArray();
                    // The Base64 form lets the result be stored as text; every decrypt method
                    // expects exactly this format and Convert.FromBase64String throws
                    // FormatException on anything else.
                    return Convert.ToBase64String(cipherTextBytes);
                }
            }
        }

        /// <summary>
        /// Decrypts through GetPlainTextBytes and copies the decoded characters one at a time into
        /// a SecureString, so the plain text never becomes an ordinary string; a null or empty
        /// cipherText throws ArgumentNullException and a decryption failure escapes uncaught.
        /// </summary>
        public static SecureString DecryptToSecureString(string cipherText, string password, string salt = "Encoding.UTF8.GetBytes(salt)",
                                              string hashAlgorithm = "SHA1", int passwordIterations = 2,
                                              string initialVector = "OFRna73m*aze01xY", int keySize = 256)
        {
            int byteCount = 0;

            // byteCount comes back by ref because the returned buffer is sized to the cipher text
            // and only its first byteCount bytes are plain text.
            byte[] plainTextBytes = GetPlainTextBytes(
              cipherText, password,
              salt, hashAlgorithm,
              passwordIterations, initialVector,
              keySize, ref byteCount);

            // Convert decrypted data into a string. 
            // Let us assume that the original plain text string was UTF8-encoded.
            char[] plainTextChars = Encoding.UTF8.GetChars(plainTextBytes, 0, byteCount);
            var secureString = new SecureString();

            foreach (char c in plainTextChars)
            {
                secureString.AppendChar(c);
            }

            // Clear arrays
            plainTextChars.ClearArray();
            plainTextBytes.ClearArray();
            plainTextChars = null;

            return secureString;
        }

        /// <summary>
        /// Shared decryption core for DecryptToSecureString: derives the key exactly as Encrypt
        /// does, runs a single CryptoStream read and returns the whole buffer, leaving the caller
        /// to honour byteCount.
        /// </summary>
        private static byte[] GetPlainTextBytes(string cipherText, string password, string salt, string hashAlgorithm,
                                                int passwordIterations, string initialVector, int keySize,
                                                ref int byteCount)
        {
            // Unlike the Decrypt overloads, an empty string is rejected here as well, before any
            // Base64 parsing.
            if (string.IsNullOrEmpty(cipherText))
            {
                throw new ArgumentNullException("cipherText");
            }

            // Convert strings defining encryption key characteristics into byte
            // arrays. Let us assume that strings only contain ASCII codes.
            // If strings include Unicode characters, use Unicode, UTF7, or UTF8
            // encoding.
            byte[] initialVectorBytes = Encoding.UTF8.GetBytes(initialVector);
            byte[] saltValueBytes = Encoding.UTF8.GetBytes(salt);

            // Convert our ciphertext into a byte array.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

            // First, we must create a password, from which the key will be 
            // derived. This password will be generated from the specified 
            // passphrase and salt value. The password will be created using
            // the specified hash algorithm. Password creation can be done in
            // several iterations.
            var derivedPassword = new PasswordDeriveBytes(password, saltValueBytes, hashAlgorithm, passwordIterations);

            // Use the password to generate pseudo-random bytes for the encryption
            // key. Specify the size of the key in bytes (instead of bits).
            byte[] keyBytes = derivedPassword.GetBytes(keySize / 8);

            // Create uninitialized Rijndael encryption object.
            var symmetricKey = new RijndaelManaged();

            // It is reasonable to set encryption mode to Cipher Block Chaining
            // (CBC). Use default options for other symmetric key parameters.
            symmetricKey.Mode = CipherMode.CBC;

            // Generate decryptor from the existing key bytes and initialization 
            // vector. Key size will be defined based on the number of the key 
            // bytes.

            // Define memory stream which will be used to hold encrypted data.
            var plainTextBytes = new byte[cipherTextBytes.Length];

            // The buffer is as long as the cipher text because padding only ever removes bytes: 32
            // cipher bytes hold at most 31 plain bytes.
            using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initialVectorBytes))
            {
                using (var memoryStream = new MemoryStream(cipherTextBytes))
                {
                    // Define memory stream which will be used to hold encrypted data.
                    using (
                        var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        // Start decrypting.
                        byteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

                        memoryStream.Close();
                        cryptoStream.Close();
                    }
                }
            }
            // Free resources
            symmetricKey.Clear();
            // Exceptions from Read, such as a padding failure under a wrong password, are not
            // caught here and reach the caller directly.
            return plainTextBytes;
        }

        /// <summary>
        /// Same decryption as the string overload, but reads the Base64 text from an
        /// ApmSecureString and wraps the decrypted text in a new ApmSecureString.
        /// </summary>
        public static ApmSecureString Decrypt(ApmSecureString cipherText, string password, string salt = "Encoding.UTF8.GetBytes(salt)",
                       string hashAlgorithm = "SHA1", int passwordIterations = 2,
                       string initialVector = "OFRna73m*aze01xY", int keySize = 256)
        {
            if (cipherText == null)
            {
                throw new ArgumentNullException(@"cipherText");
            }

            // Convert strings defining encryption key characteristics into byte
            // arrays. Let us assume that strings only contain ASCII codes.
            // If strings include Unicode characters, use Unicode, UTF7, or UTF8
            // encoding.
            byte[] initialVectorBytes = Encoding.UTF8.GetBytes(initialVector);
            byte[] saltValueBytes = Encoding.UTF8.GetBytes(salt);

            // Convert our ciphertext into a byte array.
            string cipherTextString = cipherText.ToString();
            // The cipher text is turned into an ordinary string first, so Base64 parsing sees
            // exactly what ToString returns.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherTextString);

            // First, we must create a password, from which the key will be 
            // derived. This password will be generated from the specified 
            // passphrase and salt value. The password will be created using
            // the specified hash algorithm. Password creation can be done in
            // several iterations.
            var derivedPassword = new PasswordDeriveBytes(password, saltValueBytes, hashAlgorithm, passwordIterations);

            // Use the password to generate pseudo-random bytes for the encryption
            // key. Specify the size of the key in bytes (instead of bits).
            byte[] keyBytes = derivedPassword.GetBytes(keySize / 8);

            // Create uninitialized Rijndael encryption object.
            var symmetricKey = new RijndaelManaged();

            // It is reasonable to set encryption mode to Cipher Block Chaining
            // (CBC). Use default options for other symmetric key parameters.
            symmetricKey.Mode = CipherMode.CBC;

            // Generate decryptor from the existing key bytes and initialization 
            // vector. Key size will be defined based on the number of the key 
            // bytes.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
            int byteCount = 0;
            // A failure during Read is held here instead of thrown at once, so the streams are
            // closed and symmetricKey cleared before the exception is raised again below.
            Exception ex = null;
            using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initialVectorBytes))
            {
                using (var memoryStream = new MemoryStream(cipherTextBytes))
                {
                    // Define memory stream which will be used to hold encrypted data.
                    using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        // Start decrypting.
                        try
                        {
                            // With a wrong password the final padding usually fails its check and
                            // Read throws a CryptographicException; occasionally it checks out by
                            // chance and garbage is returned, which is why GetDecryptedPhrase also
                            // verifies the content.
                            byteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                        }
                        catch (Exception e)
                        {
                            ex = e;
                        }
                        memoryStream.Close();
                        cryptoStream.Close();
                    }
                }
            }

            // Free resources
            symmetricKey.Clear();

            // If decryption was not possible raise an exception
            if (ex != null)
            {
                throw ex;
            }

            // Convert decrypted data into a string. 
            // Let us assume that the original plain text string was UTF8-encoded.
            var decryptedText = new ApmSecureString(Encoding.UTF8.GetString(plainTextBytes, 0, byteCount), false);

            // Clear array
            plainTextBytes.ClearArray();
            // Only the first byteCount bytes were decoded, so the unused tail of the buffer never
            // reaches the returned value.
            return decryptedText;
        }

        /// <summary>
        /// Decrypts Base64 text produced by Encrypt with matching parameters and returns the plain
        /// text as an ordinary string; a null cipherText throws ArgumentNullException.
        /// </summary>
        public static string Decrypt(string cipherText, string password, string salt = "Encoding.UTF8.GetBytes(salt)",
               string hashAlgorithm = "SHA1", int passwordIterations = 2,
               string initialVector = "OFRna73m*aze01xY", int keySize = 256)
        {
            if (cipherText == null)
            {
                throw new ArgumentNullException("cipherText");
            }

            // Convert strings defining encryption key characteristics into byte
            // arrays. Let us assume that strings only contain ASCII codes.
            // If strings include Unicode characters, use Unicode, UTF7, or UTF8
            // encoding.
            byte[] initialVectorBytes = Encoding.UTF8.GetBytes(initialVector);
            byte[] saltValueBytes = Encoding.UTF8.GetBytes(salt);

            // Convert our ciphertext into a byte array.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

            // First, we must create a password, from which the key will be 
            // derived. This password will be generated from the specified 
            // passphrase and salt value. The password will be created using
            // the specified hash algorithm. Password creation can be done in
            // several iterations.
            var derivedPassword = new PasswordDeriveBytes(password, saltValueBytes, hashAlgorithm, passwordIterations);

            // Use the password to generate pseudo-random bytes for the encryption
            // key. Specify the size of the key in bytes (instead of bits).
            byte[] keyBytes = derivedPassword.GetBytes(keySize / 8);

            // Create uninitialized Rijndael encryption object.
            var symmetricKey = new RijndaelManaged();

            // It is reasonable to set encryption mode to Cipher Block Chaining
            // (CBC). Use default options for other symmetric key parameters.
            symmetricKey.Mode = CipherMode.CBC;

            // Generate decryptor from the existing key bytes and initialization 
            // vector. Key size will be defined based on the number of the key 
            // bytes.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
            int byteCount = 0;
            // Holds a Read failure until cleanup has run, as in the ApmSecureString overload.
            Exception ex = null;
            using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initialVectorBytes))
            {
                using (var memoryStream = new MemoryStream(cipherTextBytes))
                {
                    // Define memory stream which will be used to hold encrypted data.
                    using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        // Start decrypting.
                        try
                        {
                            byteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                        }
                        catch (Exception e)
                        {
                            ex = e;
                        }
                        memoryStream.Close();
                        cryptoStream.Close();
                    }
                }
            }

            // Free resources
            symmetricKey.Clear();

            // If decryption was not possible raise an exception
            if (ex != null)
            {
                // Rethrown only after cleanup, so the caller still receives the original exception
                // type, for example CryptographicException for a wrong password.
                throw ex;
            }

            // Convert decrypted data into a string. 
            // Let us assume that the original plain text string was UTF8-encoded.
            var decryptedText = Encoding.UTF8.GetString(plainTextBytes, 0, byteCount);

            // Clear array
            plainTextBytes.ClearArray();
            // UTF-8 decoding replaces invalid byte sequences instead of throwing, so a garbage
            // result under a wrong key can come back as readable-looking text.
            return decryptedText;
        }

        /// <summary>
        /// Places the character between a fixed prefix and POSTFIX, e.g. 'x' becomes "[]()x++++++"
        /// (11 characters), and encrypts it under password with every other parameter at its
        /// default; GetDecryptedPhrase relies on this exact layout.
        /// </summary>
        public static string GetEncryptedPhrase(char c, string password)
        {
            string plainText = @"[]()" + c + POSTFIX;
            return AesHelper.Encrypt(plainText, password);
        }

        /// <summary>
        /// Finds which entry of hashes decrypts cipherText by checking for POSTFIX at the end, then
        /// returns the hidden character and replaces cipherText with the decrypted text before it;
        /// returns '\0' and leaves cipherText untouched when no hash works.
        /// </summary>
        public static char GetDecryptedPhrase(IList<string> hashes, ref string cipherText, ref int successPositon)
        {
            // First try the last successful decryption
            successPositon = successPositon - 1;
            string key = "";
            bool success = false;
            // The incoming successPositon is taken as one past an index: 3 tries hashes[2] first,
            // and 0 or less skips straight to the full search.
            if (successPositon >= 0)
            {
                try
                {
                    // An index beyond the end of hashes throws like a wrong password does; either
                    // way the exception is logged and the full search runs.
                    key = AesHelper.Decrypt(cipherText, hashes[successPositon]);
                    // A decryption that happens to succeed with the wrong key is still rejected
                    // here because the marker won't match.
                    success = key.EndsWith(POSTFIX);
                }
                catch (Exception e)
                {
                    e.LogException();
                }
            }

            // If this is not the correct password try to decipher with all hashes
            if (!success)
            {
                // i starts at -1 and is incremented before Decrypt, so it equals the current
                // hash's index even when that attempt throws and the loop continues.
                var i = -1;
                // The hash already tried above is tried again here, so a failed quick attempt
                // costs one extra decryption.
                foreach (string hash in hashes)
                {
                    try
                    {
                        i++;
                        key = AesHelper.Decrypt(cipherText, hash);
                    }
                    catch (Exception e)
                    {
                        e.LogException();
                        continue;
                    }
                    // If a decryption was correct the postfix is at the end
                    if (key.EndsWith(POSTFIX))
                    {
                        successPositon = i;
                        success = true;
                        break;
                    }
                }
            }

            // Both success paths leave successPositon as a zero-based index; after a failed search
            // it keeps the value reduced by one. For "[]()x++++++" (length 11, POSTFIX length 6)
            // Remove(4, 7) leaves "[]()" in cipherText and key[4] returns 'x'.
            if (success)
            {
                // remove postfix
                cipherText = key.Remove(key.Length - POSTFIX.Length - 1, POSTFIX.Length + 1);
                // return special char
                return key[key.Length - POSTFIX.Length - 1];
            }

            return '\0';
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of plainText with SHA-1 and returns the 20-byte digest as Base64,
        /// always 28 characters ending in one '='; equal input always gives equal output.
        /// </summary>
        public static string GetHashString(string plainText)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(plainText);
            // calculate SHA1 hash from input
            var sha1 = new SHA1CryptoServiceProvider();
            byte[] hash = sha1.ComputeHash(bytes);

            return Convert.ToBase64String(hash);
        }

        public static string GetCloudPasswordString(string password)
        {
            // The password is embedded in fixed surrounding text before hashing, so the result
            // differs from GetHashString(password) but is just as repeatable for the same
            // password.
            return GetHashString(@"_email = " + password + @"; QueryDeleteUserAccount()");
        }
    }
}
