namespace MetaFoxGui
{
    /// <summary>
    /// What an input is, by its extension; chooses the tool chains in FileOperations.GetMethodRoutines.
    /// </summary>
    public enum MediaType
    {
        BLURAY,
        DVD,
        VIDEO,
        AUDIO,
        OTHER
    }
}
