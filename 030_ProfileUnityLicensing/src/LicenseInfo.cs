using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.NetFramework.CustomActions
{
    /// <summary>
    /// The licence summary the installer reads back from the server (002's LicenseInfo.cs, compiled into this project
    /// too) is the one the mode managers fill in.
    /// </summary>
    public partial class LicenseInfo : ILicenseInfo
    {
    }
}
