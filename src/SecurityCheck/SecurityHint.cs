/*
 * Six hint kinds, each added by one of PasswordChecker's checks.
 */
namespace SafeLib.SecurityCheck
{
    public enum SecurityHint
    {
        REPEAT_PASSWORD,
        LESS_THAN_5_LETTERS,
        DIFFERENT_PASSWORDS,
        USE_NUBERS_OR_SPECIAL_CHARS,
        USE_UPPER_AND_LOWER_CASE_LETTERS,
        USE_VIRTUAL_KEYBOARD
    }
}
