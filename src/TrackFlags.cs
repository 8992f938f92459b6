namespace MetaFoxGui
{
    /// <summary>
    /// How a disc's video track is scanned; MKVMerge derives --default-duration from it.
    /// </summary>
    public enum TrackFlags
    {
        Progressive,
        ProgressivePulldown,
        Interlaced
    }
}
