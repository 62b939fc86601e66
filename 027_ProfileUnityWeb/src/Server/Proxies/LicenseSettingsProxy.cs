/*
 * License settings, holding just the number of days to keep records.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class LicenseSettingsProxy
    {
        public uint DaysToKeep { get; set; }
    }
}
