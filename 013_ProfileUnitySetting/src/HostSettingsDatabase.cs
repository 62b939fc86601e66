/*
 * Groups the host's settings into one object with one read/write property per area, including
 * directory lookup, auditing, cluster, inventory, licensing, messaging, notification, profile
 * disks, roles and web. The whole set can then be passed or mapped as a single unit. It holds no
 * logic of its own.
 */
using ProfileUnity.Settings;

namespace ProfileUnity.Setting
{
        public class HostSettingsDatabase
    {
        public ActiveDirectoryProuSettings ActiveDirectory { get; set; }
        public AuditProuSettings Audit { get; set; }
        public ClusterProuSettings Cluster { get; set; }
        public GlobalVariableProuSettings GlobalVariable { get; set; }
        public PathOverrideProuSettings PathOverrides { get; set; }
        public HeartBeatMonitorProuSettings HeartBeatMonitor { get; set; }
        public InventoryProuSettings Inventory { get; set; }
        public LicenseProuSettings License { get; set; }
        public MessageQueuingProuSettings MessageQueuing { get; set; }
        public NotificationProuSettings Notification { get; set; }
        public ProfileDiskProuSettings ProfileDisk { get; set; }
        public RemoteProuSettings Remote { get; set; }
        public RetentionProuSettings Retention { get; set; }
        public RoleProuSettings Role { get; set; }
        public WebProuSettings Web { get; set; }
        public ReportSettings Report { get; set; }
        public AvdAppAttachSettings AvdAppAttach { get; set; }
        public MiscellaneousSettings Miscellaneous { get; set; }
    }
}
