/*
 * Holds a password as a SecureString, optionally linked to the Safe it belongs to. It offers
 * character access, a strength score, comparison, hashing and encryption. Hashing and encryption
 * go through MasterPassword. For these, the characters are copied out into a temporary char array,
 * which is cleared after use. GetString is the one exception: it returns the text as an ordinary
 * managed string.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using AbSecurePassword;
using AbSecurePassword.BitStrength;
using Help;

namespace SafeLib.Data
{
    public class Password
    {
        public int Length
        {
            get
            {
                return _str.Length;
            }
        }

        public SecureString PasswordString
        {
            get
            {
                return _str;
            }
            set
            {
                _str = value;
            }
        }

        public int PasswordBitStrength
        {
            get
            {
                // A null string scores zero. Otherwise every character is fed in order to a fresh
                // watcher, which computes the score.
                if (_str == null)
                    return 0;
                var bitStrength = new SecureBitStrengthWatcher();
                
                for (var i = 0; i < _str.Length; i++)
                    bitStrength.AppendChar(SecureTextBoxHelper.GetCharAt(_str, i));
                
                return bitStrength.GetBitStrength();
            }
        }

        public Safe Safe { get; private set; }

        public char this[int index]
        {
            get { return SecureTextBoxHelper.GetCharAt(_str, index); }            
        }

        /// <summary>
        /// Every instance starts with an empty SecureString. Some constructors and SetSecureText
        /// replace it with the value they are given, without copying.
        /// </summary>
        private SecureString _str = new SecureString();

        /// <summary>
        /// Used by Clone to pair an already-copied SecureString with the same Safe.
        /// </summary>
        private Password(SecureString secureString, Safe safe)
        {
            Safe = safe;
            _str = secureString;
        }

        public Password(Safe safe = null)
        {
            Safe = safe;
        }

        /// <summary>
        /// Copies each character into a new SecureString; Safe stays null.
        /// </summary>
        public Password(IEnumerable<char> password)
        {
            var secureString = new SecureString();
            foreach (var character in password)
            {
                secureString.AppendChar(character);
            }
            _str = secureString;
        }

        public Password(SecureString secureString)
        {
            _str = secureString;
        }

        /// <summary>
        /// Decrypts the stored text with the other password. If decryptionPassword is null, the
        /// result is an empty secure string.
        /// </summary>
        public Password(string ePassword, Password decryptionPassword, Safe safe)
        {
            Safe = safe;
            SetSecureText(MasterPassword.DecryptAndCopyIntoSecureString(ePassword, decryptionPassword));
        }

        public bool IsEqualWith(Password validateWithPassword)
        {
            // A null argument counts as equal and returns true.
            if (validateWithPassword == null)
                return true;
            // An empty password never matches, not even another empty one. Different lengths fail
            // before any characters are read.
            if (_str.Length == 0 || _str.Length != validateWithPassword._str.Length)
                return false;

            var allMatch = true;
            // Keeps scanning after a mismatch and only reports the result at the end. Example:
            // "abc" against "abd" sets the flag false at index 2 and returns false.
            for (var i = 0; i < _str.Length; i++)
            {
                if (SecureTextBoxHelper.GetCharAt(_str, i) != SecureTextBoxHelper.GetCharAt(validateWithPassword._str, i))
                    allMatch = false;
            }
            return allMatch;
        }

        public void SetSecureText(SecureString secureText)
        {
            _str = secureText;
        }

        public string GetHashValue()
        {
            // Uses the same chained Add sequence as MasterPassword.SetPassword, so it yields the
            // same hash a MasterPassword built from these characters would hold.
            using (var masterPassword = new MasterPassword())
            {
                var charArray = SecureTextBoxHelper.GetCharArrayOfSecureString(_str);
                foreach (var c in charArray)
                    masterPassword.Add(c);
                SecureTextBoxHelper.ClearArray(charArray);
                return masterPassword.GetHashValue();
            }
        }

        public Char[] GetCharArray()
        {
            return SecureTextBoxHelper.GetCharArrayOfSecureString(_str);
        }

        public string Encrypt(MasterPassword masterPassword)
        {
            var charArray = SecureTextBoxHelper.GetCharArrayOfSecureString(_str);
            return masterPassword.Encrypt(charArray);
        }
        
        public Password Clone()
        {
            // Copies the secure string so the clone and the original do not share one
            // SecureString.
            var clone = SecureTextBoxHelper.CloneSecureString(PasswordString);
            return new Password(clone, Safe);
        }

        /// <summary>
        /// Unlike the other accessors, the result is a plain managed string that cannot be cleared.
        /// </summary>
        public string GetString()
        {
            var charArray = GetCharArray();
            var builder = new StringBuilder();
            foreach (var c in charArray)
                builder.Append(c);
            SecureTextBoxHelper.ClearArray(charArray);
            return builder.ToString();
        }

        public static Password Parse(ApmSecureString secureString)
        {
            return new Password(secureString.SecureString);
        }
    }
}
