/*
 * Hands out plain chars from SecureStrings. Each reader copies the whole string into unmanaged
 * memory, takes what it needs, then zeroes and frees that memory in a finally block, even when
 * reading fails. The arrays it returns belong to the caller to wipe, and ClearArray does this by
 * setting every element to its default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace AbSecurePassword
{
    /// <summary>
    /// Reads SecureStrings character by character and wipes the plain copies afterwards.
    /// </summary>
    public static class SecureTextBoxHelper
    {
        public static void ClearArray<T>(this IList<T> items)
        {
            for (int i = 0; i < items.Count; i++)
                items[i] = default(T);
        }

        public static char GetCharAt(SecureString secureString, int index)
        {
            // The check comes before the copy, so a bad index allocates nothing; valid indices run
            // from 0 to Length - 1.
            if (index < 0 || index >= secureString.Length)
                throw new ArgumentOutOfRangeException(nameof(index));
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                // Reads the UTF-16 unit at byte offset index x 2; for index 3 that is offset 6.
                return (char)Marshal.ReadInt16(text, index * sizeof(char));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }

        public static char[] GetCharArrayOfSecureString(SecureString secureString)
        {
            var chars = new char[secureString.Length];
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                Marshal.Copy(text, chars, 0, chars.Length);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
            return chars;
        }

        public static SecureString CloneSecureString(SecureString secureString)
        {
            return secureString.Copy();
        }
    }
}
