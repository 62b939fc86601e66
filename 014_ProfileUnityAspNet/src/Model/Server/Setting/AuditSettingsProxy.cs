/*
 * Audit switch and retention days; uint keeps the days non-negative.
 */
namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class AuditSettingsProxy
    {
        public uint DaysToKeep { get; set; }
        public bool Enable { get; set; }
    }
}
