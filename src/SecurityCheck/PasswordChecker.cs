/*
 * Checks a new password against its repeated entry and the input method, and returns security
 * hints. Each check appends at most one hint to a shared list, so the result order follows the
 * call order in CheckPasswordSecurity: repeat, length, difference, virtual keyboard, character
 * classes, letter case. Only passwordA is inspected for content; passwordB is used only in the
 * repeat and equality checks.
 */
using System;
using System.Collections.Generic;
using SafeLib.Data;

namespace SafeLib.SecurityCheck
{
    public class PasswordChecker
    {
        /// <summary>
        /// Example: "abc" with an empty repeat and no virtual keyboard yields REPEAT_PASSWORD,
        /// LESS_THAN_5_LETTERS and DIFFERENT_PASSWORDS, since the lengths differ, then three HINT
        /// entries. An empty passwordA skips both character checks.
        /// </summary>
        public IEnumerable<PasswordSecurityHint> CheckPasswordSecurity(Password passwordA, Password passwordB, bool usingVirtualKeyboard)
        {
            IList<PasswordSecurityHint> list = new List<PasswordSecurityHint>();
            CheckEnteredTwice(passwordA, passwordB, list);
            CheckLettersCount(passwordA, list);
            CheckPasswordsEqual(passwordA, passwordB, list);
            CheckVirtualKeyboard(usingVirtualKeyboard, list);
            CheckForNumbersOrSpecialChars(passwordA, list);
            CheckForUpperAndLowerCaseLetters(passwordA, list);
            return list;
        }


        /// <summary>
        /// Adds the hint unless both a lowercase and an uppercase letter occur; letters without
        /// case count as neither. "abc1" gets the hint, "aB" does not.
        /// </summary>
        private static void CheckForUpperAndLowerCaseLetters(Password passwordA, IList<PasswordSecurityHint> list)
        {
            if (passwordA.Length == 0)
            {
                return;
            }

            bool containsLowerCase = false;
            bool containsUpperCase = false;

            for (int i = 0; i < passwordA.Length; i++)
            {
                Char letter = passwordA[i];
                if (Char.IsLetter(letter))
                {
                    if (Char.IsLower(letter))
                    {
                        containsLowerCase = true;
                        continue;
                    }
                    if (Char.IsUpper(letter))
                    {
                        containsUpperCase = true;
                    }
                }
            }

            if (containsLowerCase && containsUpperCase)
            {
                return;
            }

            list.Add(new PasswordSecurityHint(SecurityHintLevel.HINT, SecurityHint.USE_UPPER_AND_LOWER_CASE_LETTERS));
        }

        /// <summary>
        /// Char.IsNumber accepts digits and other numeric characters, and any character that is
        /// neither letter nor digit, such as a space or '!', counts as special, so "abcdef" gets
        /// the hint but "abc!" does not.
        /// </summary>
        private static void CheckForNumbersOrSpecialChars(Password passwordA, IList<PasswordSecurityHint> list)
        {
            if (passwordA.Length == 0)
            {
                return;
            }

            bool containsNumberOrSpecialChar = false;
            for (int i = 0; i < passwordA.Length; i++)
            {
                Char letter = passwordA[i];
                if (Char.IsNumber(letter) || Char.IsLetterOrDigit(letter) == false)
                {
                    containsNumberOrSpecialChar = true;
                    continue;
                }
            }
            if (containsNumberOrSpecialChar)
            {
                return;
            }

            list.Add(new PasswordSecurityHint(SecurityHintLevel.HINT, SecurityHint.USE_NUBERS_OR_SPECIAL_CHARS));
        }

        private static void CheckVirtualKeyboard(bool usingVirtualKeyboard, IList<PasswordSecurityHint> list)
        {
            if (usingVirtualKeyboard)
            {
                return;
            }
            list.Add(new PasswordSecurityHint(SecurityHintLevel.HINT, SecurityHint.USE_VIRTUAL_KEYBOARD));
        }

        private static void CheckPasswordsEqual(Password passwordA, Password passwordB, IList<PasswordSecurityHint> list)
        {
            if (PasswordDifferent(passwordA, passwordB))
            {
                list.Add(new PasswordSecurityHint(SecurityHintLevel.CRITICAL, SecurityHint.DIFFERENT_PASSWORDS));
            }
        }

        /// <summary>
        /// Compares lengths first, then each character by ordinal equality; the same length and the
        /// same characters in order count as equal.
        /// </summary>
        private static bool PasswordDifferent(Password passwordA, Password passwordB)
        {
            if (passwordA.Length != passwordB.Length)
            {
                return true;
            }

            for (int i = 0; i < passwordA.Length; i++)
            {
                Char letterA = passwordA[i];
                Char letterB = passwordB[i];
                if (letterA != letterB)
                {
                    return true;
                }
            }
            return false;
        }

        private static void CheckLettersCount(Password passwordA, IList<PasswordSecurityHint> list)
        {
            // Four characters are critical, while five pass. An empty password also gets this
            // hint.
            if (passwordA.Length < 5)
            {
                list.Add(new PasswordSecurityHint(SecurityHintLevel.CRITICAL, SecurityHint.LESS_THAN_5_LETTERS));
            }
        }

        private static void CheckEnteredTwice(Password passwordA, Password passwordB, IList<PasswordSecurityHint> list)
        {
            // Only a non-empty first entry with an empty second one asks for the repeat.
            if (passwordA.Length > 0 && passwordB.Length == 0)
            {
                list.Add(new PasswordSecurityHint(SecurityHintLevel.TODO, SecurityHint.REPEAT_PASSWORD));
            }
        }
    }
}
