namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IFlexDiskConfig object
    /// </summary>
    public interface IFlexDiskConfig
    {
        /// <summary>
        /// Property VcMode of FlexDisk
        /// </summary>
        bool VcMode { get; set; }

        /// <summary>
        /// Property MirrorThrottleBytesPerSecond of FlexDisk
        /// </summary>
        ulong MirrorThrottleBytesPerSecond { get; set; }
    }
}
