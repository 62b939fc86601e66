namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IHostCredentials
    /// </summary>
    public interface IHostCredentials
    {
        /// <summary>
        /// Password
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Username
        /// </summary>
        string Username { get; set; }
    }
}
