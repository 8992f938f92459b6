namespace MetaFoxGui
{
    /// <summary>
    /// Now is static, so every caller in the process shares one flag.
    /// </summary>
    public struct ProcessShouldStop
    {
        /// <summary>
        /// Set to true to signal that the running process should stop.
        /// </summary>
        public static bool Now { get; set; }
    }
}
