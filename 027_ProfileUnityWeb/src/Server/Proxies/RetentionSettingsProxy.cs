/*
 * Number of configuration revisions to keep when retention applies.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class RetentionSettingsProxy
    {
        public int ConfigurationRevisionsToKeep { get; set; }
    }
}
