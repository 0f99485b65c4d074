using System;

namespace AbSecurePassword.BitStrength
{
    /// <summary>
    /// Estimates a password's strength in bits from its length and the kinds of characters in
    /// it, without keeping the characters: length x log2(size of the character pool).
    /// </summary>
    public class SecureBitStrengthWatcher
    {
        private int _length;
        private bool _lower, _upper, _digit, _other;

        public void AppendChar(char c)
        {
            _length++;
            _lower |= char.IsLower(c);
            _upper |= char.IsUpper(c);
            _digit |= char.IsDigit(c);
            _other |= !(char.IsLower(c) || char.IsUpper(c) || char.IsDigit(c));
        }

        public int GetBitStrength()
        {
            int pool = (_lower ? 26 : 0) + (_upper ? 26 : 0) + (_digit ? 10 : 0) + (_other ? 33 : 0);
            return pool == 0 ? 0 : (int)(_length * Math.Log(pool, 2));
        }
    }
}
