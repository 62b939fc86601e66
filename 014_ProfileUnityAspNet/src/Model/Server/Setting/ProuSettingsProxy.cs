/*
 * Groups every settings section into one object, one proxy property per section, plus HA mode,
 * FlexDisk port and local node. The write form inherits all of that and adds the database and MB
 * connection strings. Those two values can therefore be sent in but are not part of the read
 * shape.
 */
using ProfileUnity.Public.Enums;
using ProuEntities = ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class ProuSettingsReadProxy
    {
        public ActiveDirectorySettingsProxy ActiveDirectory { get; set; }
        public AuditSettingsProxy Audit { get; set; }
        public bool EnableHaMode { get; set; }
        public int FlexDiskPort { get; set; }
        public InventorySettingsProxy Inventory { get; set; }
        public LicenseSettingsProxy License { get; set; }
        public string LocalNode { get; set; }
        public LoggingSettingsProxy Logging { get; set; }
        public MessageQueuingSettingsProxy MessageQueuing { get; set; }
        public NotificationSettingsProxy Notification { get; set; }
        public ProfileDiskSettingsProxy ProfileDisk { get; set; }
        public PathOverrideSettingsProxy PathOverrides { get; set; }
        public RetentionSettingsProxy Retention { get; set; }
        public RoleSettingsProxy Role { get; set; }
        public WebSettingsProxy Web { get; set; }
        public ReportSettingsProxy Report { get; set; }
        public AvdAppAttachSettingsProxy AvdAppAttach { get; set; }
        public MiscellaneousSettingsProxy Miscellaneous { get; set; }
    }

    /// <summary>
    /// Inherits every section, so a write carries the full read shape plus the two connection
    /// strings below.
    /// </summary>
    public class ProuSettingsWriteProxy : ProuSettingsReadProxy
    {
        public string DbConnectionString { get; set; }
        public string MbConnectionString { get; set; }
    }
}
