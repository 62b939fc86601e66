namespace ProfileUnity.Public.Interfaces.Firewall
{
    /// <summary>
    /// Manages Firewall tasks
    /// </summary>
    public interface IFirewallManager
    {
        /// <summary>
        /// Closes Prou Port in Firewall
        /// </summary>
        /// <param name="port"></param>
        void ClosePort(int port);

        /// <summary>
        /// Opens Prou Port in Firewall
        /// </summary>
        /// <param name="port"></param>
        /// <param name="closeFirst">closes it before opening to cleanup any duplicates</param>
        void OpenPort(int port, bool closeFirst = true);
    }
}
