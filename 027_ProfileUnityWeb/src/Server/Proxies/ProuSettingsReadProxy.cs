/*
 * Gathers every settings section (directory, audit, inventory, license, logging, queuing,
 * notification, profile disk, path overrides, retention, role, web, report, app attach) into one
 * object, plus HA mode, FlexDisk port and local node. The write subclass adds the database and
 * message connection strings, so this read form never carries them.
 */
using ProfileUnity.Public.Settings;

namespace ProfileUnity.Web.Server.Proxies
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

    }
}
