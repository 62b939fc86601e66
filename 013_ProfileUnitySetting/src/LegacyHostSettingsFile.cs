/*
 * Models the old host configuration that the legacy import reads and rewrites. Nested types cover
 * the cluster, message queuing, notification and profile disk sections. Some settings exist in two
 * shapes: a nested section object, and a set of flat properties marked IgnoreDataMember. When a
 * section's backing field is null and its key flat value is not empty, the section getter builds a
 * fresh section from the flat values, so both layouts read the same way. The three Imported flags
 * record import progress, and ImportComplete combines them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using ProfileUnity.Notification;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Notification;
using ProfileUnity.Public.Interfaces.ProfileDisk;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Setting
{
    /// <summary>
    /// XmlRoot names the root element when this type goes through XmlSerializer. The legacy import
    /// in HostProuSettingsFile parses the .legacy file as JSON instead.
    /// </summary>
    [XmlRoot("ProuConfiguration")]
    public class LegacyHostSettingsFile
    {
        [JsonIgnore]
        public static readonly string Filename = $@"{EnvironmentUtility.ExecutableDirectory}\{EnvironmentUtility.ExecutableFilename}.settings";

        public class ClusterConfigurationXml
        {
            public long Version { get; set; } = 1;
            /// <summary>
            /// Each new instance gets a fresh GUID, so a file that carries no Key still ends up
            /// with a unique one.
            /// </summary>
            public string Key { get; set; } = Guid.NewGuid().ToString();
            /// <summary>
            /// Has no setter, so it takes the current machine's name when the object is created
            /// rather than a value read from the file.
            /// </summary>
            public string LocalNode { get; } = EnvironmentUtility.Fqdn;

            private string _mongoKeyFileContents;
            public string MongoDbKeyFileContents
            {
                // The stored value is kept raw and trimmed only on read. Null stays null.
                get => _mongoKeyFileContents?.Trim();
                set => _mongoKeyFileContents = value;
            }

            [Obsolete("Use GroupedNodeAddresses instead.")]
            public List<string> NodeAddresses { get; set; } = new List<string>();
            /// <summary>
            /// Each inner list is one group of node addresses. Both address lists start empty
            /// rather than null.
            /// </summary>
            public List<List<string>> GroupedNodeAddresses { get; set; } = new List<List<string>>();
        }

        /// <summary>
        /// Unlike the generic KeyValuePair struct, whose properties are read-only, this class has
        /// setters, so serializers can fill it. Variables uses it.
        /// </summary>
        public class KeyValuePair
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }

        public class MessageQueuingSettingsXml
        {
            public CommunicationType CommunicationType { get; set; }
            public string ConnectionString { get; set; }
            public string DeploymentPath { get; set; }
            public bool OverwriteOnDeploy { get; set; }
        }

        public class NotificationSettingsXml
        {
            public bool Enable { get; set; }

            public List<NotificationList> Lists { get; set; }

            public bool RequireSsl { get; set; }

            public string SenderEmail { get; set; }

            public string SenderName { get; set; }

            public string SmtpHost { get; set; }

            public string SmtpPassword { get; set; }

            public int SmtpPort { get; set; }

            public string SmtpUsername { get; set; }

            public string SubjectPrefix { get; set; }

            /// <summary>
            /// Stays 60 when the file has no value for it.
            /// </summary>
            public int TimeoutInSeconds { get; set; } = 60;
        }

        public class ProfileDiskSettingsXml
        {
            public string DeploymentPath { get; set; }
            public List<ProfileDiskGroupSettings> GroupSettings { get; set; }
            public bool OverwriteOnDeploy { get; set; }
            public ProfileDiskStorageType StorageType { get; set; }

            public class ProfileDiskGroupSettings : IProfileDiskGroupSettings
            {
                public List<ProfileDiskGroup> Assignments { get; set; }

                /// <summary>
                /// An explicit interface implementation, hidden from XML through XmlIgnore, so only
                /// the concrete Assignments list is written.
                /// </summary>
                [XmlIgnore]
                IList<IProfileDiskGroup> IProfileDiskGroupSettings<IList<IProfileDiskGroup>>.Assignments
                {
                    // A null list reads as empty. Cast and ToList build a new list on each call,
                    // so adding to the returned list does not change Assignments.
                    get { return (Assignments ?? new List<ProfileDiskGroup>()).Cast<IProfileDiskGroup>().ToList(); }
                    set
                    {
                        if (value == null) throw new ArgumentNullException(nameof(value));
                        // Null throws. Items that are already ProfileDiskGroup are kept as they
                        // are, and any other group is copied by Name and Sid into a new
                        // ProfileDiskGroup.
                        Assignments = value.Select(g => g as ProfileDiskGroup ?? new ProfileDiskGroup { Name = g.Name, Sid = g.Sid }).ToList();
                    }
                }

                public bool EnableCompression { get; set; }
                public bool EnableMultiSession { get; set; }
                public string Path { get; set; }
                public string SecondaryPath { get; set; }
                public int SizeInGb { get; set; }
                public VirtualDiskType Type { get; set; }

                public class ProfileDiskGroup : IProfileDiskGroup
                {
                    public string Name { get; set; }
                    public string Sid { get; set; }
                }
            }
        }

        /// <summary>
        /// These stay null until a section is assigned. While null, the getters below may build a
        /// section from the flat properties.
        /// </summary>
        private MessageQueuingSettingsXml _messageQueuingSettings;
        private ProfileDiskSettingsXml _profileDiskSettings;

        private NotificationSettingsXml _notificationSettings;

        public string ActiveDirectoryDomain { get; set; }
        public int ActiveDirectoryPageSize { get; set; }
        public int ActiveDirectorySizeLimit { get; set; }
        public bool AnonymousRemotingEnabled { get; set; }
        public uint AuditDaysToKeep { get; set; }
        public bool AuditEnabled { get; set; }
        public string AuthenticationMode { get; set; }
        public bool AutomaticInventoryPurge { get; set; }
        public string CertificateHash { get; set; }

        [XmlElement("ClusterConfiguration")]
        public ClusterConfigurationXml ClusterConfiguration { get; set; }

        public int ConfigurationRevisionsToKeep { get; set; }
        public string DatabaseConnectionString { get; set; }
        public string DeploymentPath { get; set; }
        public bool EnableSsl { get; set; }
        public bool EnforceClientCertificate { get; set; }
        public bool GovMode { get; set; }
        public bool EnableSecureBannerText { get; set; }
        public string GovModeBanner { get; set; }
        public string GovModeLoginBanner { get; set; }
        public int HeartBeatMonitorIntervalInMs { get; set; }

        [JsonIgnore]
        public bool ImportComplete => ImportedDatabaseSettings && ImportedLogSettings && ImportedMiscSettings;
        public bool ImportedDatabaseSettings { get; set; }
        public bool ImportedLogSettings { get; set; }
        public bool ImportedMiscSettings { get; set; }
        public uint InventoryDaysToKeep { get; set; }
        public string Language { get; set; }
        /// <summary>
        /// Kept only so the old file's values survive a rewrite.
        /// </summary>
        public DateTime LastPost { get; set; }
        public DateTime LastUpdate { get; set; }
        public string LogLevel { get; set; }
        public string LogPath { get; set; }

        [XmlElement("ProfileDiskSettings")]
        public ProfileDiskSettingsXml ProfileDiskSettings
        {
            get
            {
                // Temporary code to become backwards compatible to 4.3
                if (_profileDiskSettings == null && ProfileDiskVhdDeploymentPath.IsNotEmpty())
                {
                    // The section is keyed on ProfileDiskVhdDeploymentPath. It yields one group
                    // settings entry built from the flat disk fields. A new object is returned on
                    // each read, so changes made to it are lost unless it is assigned back.
                    return new ProfileDiskSettingsXml
                    {
                        StorageType = ProfileDiskStorageType,
                        GroupSettings = new List<ProfileDiskSettingsXml.ProfileDiskGroupSettings>
                        {
                            new ProfileDiskSettingsXml.ProfileDiskGroupSettings
                            {
                                EnableMultiSession = ProfileDiskEnableMultiSession,
                                EnableCompression = ProfileDiskEnableCompression,
                                Path = ProfileDiskPath,
                                SizeInGb = ProfileDiskSizeInGb,
                                Type = ProfileDiskType
                            }
                        },
                        DeploymentPath = ProfileDiskVhdDeploymentPath,
                        OverwriteOnDeploy = ProfileDiskVhdOverwriteOnDeploy
                    };
                }

                // Returns the stored section, or null when neither a stored section nor a flat
                // deployment path exists.
                return _profileDiskSettings;
            }
            set => _profileDiskSettings = value;
        }

        [IgnoreDataMember]
        public ProfileDiskStorageType ProfileDiskStorageType { get; set; }

        [IgnoreDataMember]
        public string ProfileDiskPath { get; set; }

        [IgnoreDataMember]
        public int ProfileDiskSizeInGb { get; set; }

        [IgnoreDataMember]
        public bool ProfileDiskEnableCompression { get; set; }

        [IgnoreDataMember]
        public CommunicationType ProfileDiskCommunicationType { get; set; }

        [IgnoreDataMember]
        public VirtualDiskType ProfileDiskType { get; set; }

        [IgnoreDataMember]
        public string ProfileDiskVhdDeploymentPath { get; set; }

        [IgnoreDataMember]
        public bool ProfileDiskVhdOverwriteOnDeploy { get; set; }

        [IgnoreDataMember]
        public string ProfileDiskVmdkDeploymentPath { get; set; }

        [IgnoreDataMember]
        public bool ProfileDiskVmdkOverwriteOnDeploy { get; set; }

        [IgnoreDataMember]
        public bool ProfileDiskEnableMultiSession { get; set; }

        [IgnoreDataMember]
        public string MessageQueuingConnectionString { get; set; }

        [XmlElement("MessageQueuingSettings")]
        public MessageQueuingSettingsXml MessageQueuingSettings
        {
            get
            {
                // Temporary code to become backwards compatible to 4.3
                if (_messageQueuingSettings == null && MessageQueuingConnectionString.IsNotEmpty())
                {
                    // The section is keyed on MessageQueuingConnectionString. Its deployment path
                    // and overwrite flag come from the Vmdk fields, and its communication type
                    // comes from ProfileDiskCommunicationType.
                    return new MessageQueuingSettingsXml
                    {
                        DeploymentPath = ProfileDiskVmdkDeploymentPath,
                        OverwriteOnDeploy = ProfileDiskVmdkOverwriteOnDeploy,
                        CommunicationType = ProfileDiskCommunicationType,
                        ConnectionString = MessageQueuingConnectionString
                    };
                }

                return _messageQueuingSettings;
            }
            set => _messageQueuingSettings = value;
        }

        [XmlElement("NotificationSettings")]
        public NotificationSettingsXml NotificationSettings
        {
            get
            {
                // Temporary code to become backwards compatible to 4.3
                if (_notificationSettings == null && NotificationSmtpHost.IsNotEmpty())
                {
                    // The section is keyed on NotificationSmtpHost. Lists is assigned by
                    // reference, so the built section and NotificationLists share one list object.
                    return new NotificationSettingsXml
                    {
                        Enable = NotificationEnable,
                        Lists = NotificationLists,
                        RequireSsl = NotificationRequireSsl,
                        SenderEmail = NotificationSenderEmail,
                        SenderName = NotificationSenderName,
                        SmtpHost = NotificationSmtpHost,
                        SmtpPassword = NotificationSmtpPassword,
                        SmtpPort = NotificationSmtpPort,
                        SmtpUsername = NotificationSmtpUsername,
                        SubjectPrefix = NotificationSubjectPrefix,
                        TimeoutInSeconds = NotificationTimeoutInSeconds,
                    };
                }

                return _notificationSettings;
            }
            set => _notificationSettings = value;
        }

        [IgnoreDataMember]
        public List<NotificationList> NotificationLists { get; set; }

        [IgnoreDataMember]
        public bool NotificationEnable { get; set; }

        [IgnoreDataMember]
        public string NotificationSubjectPrefix { get; set; }

        [IgnoreDataMember]
        public string NotificationSmtpHost { get; set; }

        [IgnoreDataMember]
        public int NotificationSmtpPort { get; set; }

        [IgnoreDataMember]
        public string NotificationSmtpUsername { get; set; }

        [IgnoreDataMember]
        public string NotificationSmtpPassword { get; set; }

        [IgnoreDataMember]

        public bool NotificationRequireSsl { get; set; }

        [IgnoreDataMember]
        public string NotificationSenderName { get; set; }

        [IgnoreDataMember]
        public string NotificationSenderEmail { get; set; }

        [IgnoreDataMember]
        public int NotificationTimeoutInSeconds { get; set; }

        public bool OverwriteFileOnDeployment { get; set; }
        public uint Port { get; set; }
        public string UserCertificateHash { get; set; }
        /// <summary>
        /// A HashSet, so a group listed twice is kept only once.
        /// </summary>
        public HashSet<string> ValidGroups { get; set; }
        public List<KeyValuePair> Variables { get; set; }
        public uint WebSessionTimeoutInMinutes { get; set; }
        public uint ConfigLockTimeoutInMinutes { get; set; }
    }
}
