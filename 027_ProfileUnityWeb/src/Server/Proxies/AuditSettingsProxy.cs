/*
 * Audit settings, an on or off flag plus a retention period in days.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class AuditSettingsProxy
    {
        public uint DaysToKeep { get; set; }
        public bool Enable { get; set; }
    }
}
