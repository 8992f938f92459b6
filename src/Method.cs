namespace MetaFoxGui
{
    /// <summary>
    /// What MKVMerge muxes: the temp directory with the side streams, the input with its side
    /// streams, or the input alone.
    /// </summary>
    internal enum Method
    {
        MuxTemp,
        MuxAll,
        MuxInput
    }
}
