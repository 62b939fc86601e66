/*
 * License-data retention in days, held as uint so it cannot be negative.
 */
namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class LicenseSettingsProxy
    {
        public uint DaysToKeep { get; set; }
    }
}
