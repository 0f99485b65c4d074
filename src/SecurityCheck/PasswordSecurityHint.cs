/*
 * Holds a hint type and its severity, both set once in the constructor and read-only outside the
 * class.
 */
namespace SafeLib.SecurityCheck
{
    public class PasswordSecurityHint
    {
        public PasswordSecurityHint(SecurityHintLevel hint, SecurityHint hintType)
        {
            HintLevel = hint;
            HintType = hintType;
        }

        public SecurityHint HintType { get; private set; }
        public SecurityHintLevel HintLevel { get; private set; }
    }
}
