namespace SafeLib.SecurityCheck
{
    public enum SecurityHintLevel
    {
        TODO,
        CRITICAL,
        HINT
    }
}
