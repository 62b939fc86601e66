/*
 * Settings used for writing, the read form plus two connection strings.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class ProuSettingsWriteProxy : ProuSettingsReadProxy
    {
        public string DbConnectionString { get; set; }
        public string MbConnectionString { get; set; }
    }
}
