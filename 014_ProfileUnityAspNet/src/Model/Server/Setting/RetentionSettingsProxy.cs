namespace ProfileUnity.AspNet.Model.Server.Setting
{
    /// <summary>
    /// How many configuration revisions are kept.
    /// </summary>
    public class RetentionSettingsProxy
    {
        public int ConfigurationRevisionsToKeep { get; set; }
    }
}
