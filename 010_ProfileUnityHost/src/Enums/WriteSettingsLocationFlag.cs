namespace ProfileUnity.Host.Enums
{
    /// <summary>
    /// This enum outlines what location the settings file should be saved
    /// </summary>
    [System.Flags]
    public enum WriteSettingsLocationFlag
    {
        /// <summary>
        /// Save only to the disk
        /// </summary>
        FileOnly = 0b01,
        /// <summary>
        /// Save only to the database
        /// </summary>
        DatabaseOnly = 0b10,
        /// <summary>
        /// Save to the disk and database
        /// </summary>
        All = FileOnly | DatabaseOnly
    }
}
