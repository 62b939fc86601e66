namespace ProfileUnity.AspNet.Model.Server.Setting
{
    /// <summary>
    /// Report caching toggle.
    /// </summary>
    public class ReportSettingsProxy
    {
        public bool EnableApplicationReportCaching { get; set; }
    }
}
