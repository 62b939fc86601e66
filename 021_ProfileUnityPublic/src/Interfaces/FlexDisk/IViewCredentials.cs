namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IViewCredentials interface
    /// </summary>
    public interface IViewCredentials
    {
        /// <summary>
        /// Host
        /// </summary>
        string Host { get; set; }

        /// <summary>
        /// Username
        /// </summary>
        string User { get; set; }

        /// <summary>
        /// Port
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// View Credentials UniqueId
        /// </summary>
        string Id { get; set; }
    }
}
