namespace QualeTra.Localization
{
    /// <summary>
    /// Language of the plug-in's own texts.
    /// </summary>
    public enum RogueTextLanguage
    {
        English,
        Chinese
    }
}
