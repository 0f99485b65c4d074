/*
 * Unit tests for the password layer: the checker's hints, bit strength, AES and master-password
 * round trips, hashing, and password comparison. Every test builds its own inputs and calls static
 * or newly constructed helpers, so the tests share no state and can run in any order.
 */
using System;
using System.Linq;
using Help;
using SafeLib.Data;
using SafeLib.SecurityCheck;
using Xunit;

namespace SafeLib.Tests
{
    public class PasswordTests
    {
        /// <summary>
        /// Runs a new PasswordChecker over an entry and its confirmation and keeps only the hint
        /// types, in the order the checker yields them, so tests can compare plain arrays. The
        /// virtual keyboard flag defaults to true, which keeps that hint out unless a test asks for
        /// it.
        /// </summary>
        private static SecurityHint[] Hints(string entry, string confirmation, bool virtualKeyboard = true)
        {
            return new PasswordChecker().CheckPasswordSecurity(new Password(entry), new Password(confirmation), virtualKeyboard)
                .Select(h => h.HintType).ToArray();
        }

        [Fact]
        public void CheckerGivesItsHintsInTheOrderOfItsChecks()
        {
            // "abc" with an empty confirmation and the keyboard off trips every check: too short,
            // no confirmation, mismatch, no keyboard, no digit or symbol, and lowercase only. The
            // expected array fixes both the set of hints and their order.
            Assert.Equal(new[] { SecurityHint.REPEAT_PASSWORD, SecurityHint.LESS_THAN_5_LETTERS, SecurityHint.DIFFERENT_PASSWORDS,
                SecurityHint.USE_VIRTUAL_KEYBOARD, SecurityHint.USE_NUBERS_OR_SPECIAL_CHARS, SecurityHint.USE_UPPER_AND_LOWER_CASE_LETTERS },
                Hints("abc", "", false));
            // A nine-character entry with both cases and a hyphen, confirmed exactly, raises
            // nothing.
            Assert.Empty(Hints("Good-Pass", "Good-Pass"));
        }

        [Fact]
        public void CheckerRulesForLengthVarietyAndConfirmation()
        {
            // Five characters is the lower bound: three characters give the length hint, while
            // five with mixed case and a digit pass.
            Assert.Equal(new[] { SecurityHint.LESS_THAN_5_LETTERS }, Hints("Ab1", "Ab1"));
            Assert.Empty(Hints("Ab1cd", "Ab1cd"));
            // The confirmation must match exactly, so a changed last character and an extra
            // trailing character each give only the mismatch hint.
            Assert.Equal(new[] { SecurityHint.DIFFERENT_PASSWORDS }, Hints("Ab1cd", "Ab1ce"));
            Assert.Equal(new[] { SecurityHint.DIFFERENT_PASSWORDS }, Hints("Ab1cd", "Ab1cde"));
            // A space counts as a special character: "abcd 1" lacks only upper case, "AbcdEf"
            // lacks only a digit or symbol, and "Abcd f" passes.
            Assert.Equal(new[] { SecurityHint.USE_UPPER_AND_LOWER_CASE_LETTERS }, Hints("abcd 1", "abcd 1"));
            Assert.Equal(new[] { SecurityHint.USE_NUBERS_OR_SPECIAL_CHARS }, Hints("AbcdEf", "AbcdEf"));
            Assert.Empty(Hints("Abcd f", "Abcd f"));
            // An empty entry with an empty confirmation yields only the length hint and none of
            // the variety hints.
            Assert.Equal(new[] { SecurityHint.LESS_THAN_5_LETTERS }, Hints("", ""));
        }

        [Fact]
        public void BitStrengthGrowsWithLengthAndKindsOfCharacters()
        {
            // Strength is only checked relative to other values: an empty password scores zero,
            // and adding length or another character class must raise the score.
            Assert.Equal(0, new Password("").PasswordBitStrength);
            var lower = new Password("abcdefgh").PasswordBitStrength;
            Assert.True(lower > 0);
            Assert.True(new Password("abcdefghij").PasswordBitStrength > lower);
            Assert.True(new Password("abcdEFGH").PasswordBitStrength > lower);
            // Replacing two digits with two symbols adds a character class at the same length, so
            // the score must rise.
            Assert.True(new Password("abcd12!?").PasswordBitStrength > new Password("abcd1234").PasswordBitStrength);
        }

        [Fact]
        public void AesRoundTripsWithTheSamePasswordOnly()
        {
            // The text contains non-ASCII letters, so the round trip also covers the string
            // encoding.
            var cipher = AesHelper.Encrypt("Grüße, Welt", "key-1");

            Assert.Equal("Grüße, Welt", AesHelper.Decrypt(cipher, "key-1"));
            // The same cipher text must decrypt whether it is passed as a string, as an
            // ApmSecureString, or through the SecureString overload wrapped in a Password.
            Assert.Equal("Grüße, Welt", AesHelper.Decrypt(new ApmSecureString(cipher, true), "key-1").ToString());
            Assert.Equal("Grüße, Welt", new Password(AesHelper.DecryptToSecureString(cipher, "key-1")).GetString());
            // Encrypting the char array must give the same cipher text as encrypting the string,
            // so encryption is deterministic for a given text and key.
            Assert.Equal(cipher, AesHelper.Encrypt("Grüße, Welt".ToCharArray(), "key-1"));
            // A different key must throw rather than return wrong text, and this holds for both
            // overloads.
            Assert.ThrowsAny<Exception>(() => AesHelper.Decrypt(cipher, "key-2"));
            Assert.ThrowsAny<Exception>(() => AesHelper.Decrypt(new ApmSecureString(cipher, true), "key-2"));
        }

        [Fact]
        public void PhraseIsFoundWithWhicheverHashFits()
        {
            // GetDecryptedPhrase tries each hash in turn; the phrase is encrypted with the second
            // hash to show that a match later in the list is found.
            var hashes = new[] { "hash-a", "hash-b", "hash-c" };
            var cipher = AesHelper.GetEncryptedPhrase('x', "hash-b");
            int position = 0;

            Assert.Equal('x', AesHelper.GetDecryptedPhrase(hashes, ref cipher, ref position));
            var other = AesHelper.GetEncryptedPhrase('y', "hash-z");
            // When no hash in the list fits, the result is the null character and no exception is
            // thrown.
            Assert.Equal('\0', AesHelper.GetDecryptedPhrase(hashes, ref other, ref position));
        }

        [Fact]
        public void HashesAreStableBase64Sha1()
        {
            // The expected values are fixed strings, so any change to the hashing or to its Base64
            // encoding makes this test fail.
            Assert.Equal("qZk+NkcGgWq6PiVxeFDCbJzQ2J0=", AesHelper.GetHashString("abc"));
            Assert.Equal("+MHaYuvJeSHWOf/dYzvdYYvSH7B=", AesHelper.GetCloudPasswordString("secret"));
        }

        [Fact]
        public void MasterPasswordRoundTripsWithAPassword()
        {
            var master = new Password("master-1");
            var cipher = MasterPassword.Encrypt("hello", master);

            // MasterPassword takes a Password as the key and accepts string, Password and
            // ApmSecureString payloads. The Password constructor that takes a cipher, a master and
            // null decrypts the cipher while it is constructed.
            Assert.Equal("hello", MasterPassword.Decrypt(cipher, master));
            Assert.Equal("pw-1", new Password(MasterPassword.Encrypt(new Password("pw-1"), master), master, null).GetString());
            Assert.Equal("name", MasterPassword.Decrypt(new ApmSecureString(MasterPassword.Encrypt(new ApmSecureString("name"), master), true), master).ToString());
            // With a null master password, Decrypt returns its input unchanged.
            Assert.Equal("hello", MasterPassword.Decrypt("hello", (Password)null));
        }

        [Fact]
        public void PasswordsCompareCloneAndHashByTheirText()
        {
            var password = new Password("secret");
            // The clone must compare equal to the original, keep the same text and give the same
            // hash value.
            var clone = password.Clone();

            Assert.True(password.IsEqualWith(clone));
            // IsEqualWith treats null as equal and is sensitive to both case and length; two empty
            // passwords never compare equal.
            Assert.True(password.IsEqualWith(null));
            Assert.False(password.IsEqualWith(new Password("secreT")));
            Assert.False(password.IsEqualWith(new Password("secrets")));
            Assert.False(new Password("").IsEqualWith(new Password("")));
            Assert.Equal("secret", clone.GetString());
            Assert.Equal(password.GetHashValue(), clone.GetHashValue());
            Assert.NotEqual(password.GetHashValue(), new Password("secreT").GetHashValue());
        }
    }
}
