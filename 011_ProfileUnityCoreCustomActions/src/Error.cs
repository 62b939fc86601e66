namespace ProfileUnity.Core.CustomActions
{
    /// <summary>
    /// Windows Installer results of a custom action: 0 goes on, 1603 (ERROR_INSTALL_FAILURE) stops
    /// the install and rolls it back.
    /// </summary>
    public enum Error
    {
        SUCCESS = 0,
        FAILURE = 1603
    }
}
