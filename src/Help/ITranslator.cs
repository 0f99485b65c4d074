namespace Help
{
    /// <summary>
    /// Handed in by the calling program: gives the text of a message in the user's language.
    /// </summary>
    public interface ITranslator
    {
        string Translate(string key);
    }
}
