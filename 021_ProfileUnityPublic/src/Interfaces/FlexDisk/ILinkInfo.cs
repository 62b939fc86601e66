namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// Link Info
    /// </summary>
    public interface ILinkInfo
    {
        /// <summary>
        /// Total number of links on the disk, from Get.LinksInfo.
        /// </summary>
        int TotalCount { get; set; }
    }
}
