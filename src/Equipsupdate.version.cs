namespace task
{
    /// <summary>
    /// Update this version string whenever you cut a new release.
    /// </summary>
    public static class VersionInfo
    {
        /// <summary>
        /// Being const, the value is copied into any assembly reading it.
        /// </summary>
        public const string Version = "18.08.26.14";
    }
}
