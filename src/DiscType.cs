namespace MetaFoxGui
{
    /// <summary>
    /// The folder structure found by FileOperations.IsOpticalDisc.
    /// </summary>
    public enum DiscType
    {
        None,
        BluRay,
        DVD
    }
}
