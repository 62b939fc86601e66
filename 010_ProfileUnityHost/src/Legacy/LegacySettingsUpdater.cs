/*
 * Converts a legacy XML host settings file into a JSON copy. Run deserializes the file with an
 * XmlSerializer whose UnknownElement event is routed to HandleLegacyElements, then writes the
 * object as JSON beside the original and deletes the XML file. The handler is called once for each
 * element the target type has no member for. It picks a case by element name, copies the element's
 * text into cluster, profile disk, message queuing or notification settings, and prints whether
 * the element was updated or ignored. The event must be subscribed before Deserialize runs, or no
 * legacy element reaches the handler.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using ProfileUnity.Notification;
using ProfileUnity.Public;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using ProfileUnity.Settings;
using ProfileUnity.Setting;

namespace ProfileUnity.Host.Legacy
{
    public class LegacySettingsUpdater
    {
        /// <summary>
        /// XmlSerializer raises UnknownElement for each element it cannot map.
        /// e.ObjectBeingDeserialized is the object being filled when that happens, so the same
        /// element name can arrive under different parents. The casts below tell those parents
        /// apart.
        /// </summary>
        private void HandleLegacyElements(object sender, XmlElementEventArgs e)
        {
            // The line is finished at the end of the method, so each element prints one line such
            // as "Legacy Setting Found [NotificationEnable]:  Updating...".
            System.Console.Write("Legacy Setting Found [" + e.Element.Name + "]: ");

            bool handled = false;

            // Each as-cast yields null when the parent is of another type. Most cases require
            // oldHostSettings, so an element under any other parent is still marked handled, but
            // nothing is assigned.
            ClusterConfiguration oldClusterConfig = e.ObjectBeingDeserialized as ClusterConfiguration;
            HostProuSettings oldHostSettings = e.ObjectBeingDeserialized as HostProuSettings;
            // These three settings objects are created anew on every call. Profile disk, cluster
            // and notification values from the current element are written into them.
            ProfileDiskProuSettings profileDiskProuSettings = new ProfileDiskProuSettings();
            ClusterProuSettings newClusterProuSettings = new ClusterProuSettings();
            NotificationProuSettings notificationProuSettings = new NotificationProuSettings();

            // Makes sure a first group entry exists, so the path, size, type and flag cases always
            // have a group to write into. The new settings object's existing first group is used,
            // or a freshly added one.
            var profileDiskGroupSettings = profileDiskProuSettings.GroupSettings.FirstOrDefault();
            if (profileDiskGroupSettings == null)
            {
                profileDiskGroupSettings = new ProfileDiskGroupSettings();
                profileDiskProuSettings.GroupSettings.Add(profileDiskGroupSettings);
            }

            switch (e.Element.Name)
            {
                case ("ClusterConfiguration"):
                    {
                        // The outer type has no member for this element, so its whole OuterXml is
                        // read again with a serializer for ClusterConfiguration alone. A null
                        // result leaves the new cluster settings unchanged.
                        var clusterConfigurationSerializer = new XmlSerializer(typeof(ClusterConfiguration));
                        using (StringReader sr = new StringReader(e.Element.OuterXml))
                        {
                            ClusterConfiguration result = (ClusterConfiguration)clusterConfigurationSerializer.Deserialize(sr);
                            if (result != null)
                            {
                                newClusterProuSettings.ClusterConfiguration = result;
                            }
                        }

                        handled = true;
                        break;
                    }
                case ("NodeAddresses"):
                    {
                        // Applies only when the parent is a ClusterConfiguration. The inner text
                        // of each child becomes one entry of a single new group. For example, two
                        // children with texts "a" and "b" append one group ["a", "b"] to
                        // GroupedNodeAddresses.
                        if (oldClusterConfig != null)
                        {
                            var newGroup = e.Element.ChildNodes.Cast<XmlElement>().Select(child => child.InnerText).ToList();
                            oldClusterConfig.GroupedNodeAddresses.Add(newGroup);
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskStorageType"):
                    {
                        if (oldHostSettings != null)
                        {
                            // Enum.TryParse sets the out value to the enum's zero value when the
                            // text does not parse, and the result is not checked. Unparseable text
                            // therefore stores that zero value instead of failing.
                            ProfileDiskStorageType type;
                            System.Enum.TryParse(e.Element.InnerText, out type);
                            profileDiskProuSettings.StorageType = type;
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskPath"):
                    {
                        if (oldHostSettings != null)
                        {
                            profileDiskGroupSettings.Path = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("SecondaryProfileDiskPath"):
                    {
                        if (oldHostSettings != null)
                        {
                            profileDiskGroupSettings.SecondaryPath = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskSizeInGb"):
                    {
                        if (oldHostSettings != null)
                        {
                            profileDiskGroupSettings.SizeInGb = e.Element.InnerText.ToInt32();
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskEnableMultiSession"):
                    {
                        if (oldHostSettings != null)
                        {
                            // ToBool returns a nullable. A null result, which covers any text it
                            // does not recognise, is stored as false.
                            profileDiskGroupSettings.EnableMultiSession = e.Element.InnerText.ToBool() ?? false;
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskEnableCompression"):
                    {
                        if (oldHostSettings != null)
                        {
                            profileDiskGroupSettings.EnableCompression = e.Element.InnerText.ToBool() ?? false;
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskType"):
                    {
                        if (oldHostSettings != null)
                        {
                            // Parsed the same way as the storage type: text that does not parse
                            // stores VirtualDiskType's zero value.
                            VirtualDiskType type;
                            System.Enum.TryParse(e.Element.InnerText, out type);
                            profileDiskGroupSettings.Type = type;
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskVhdDeploymentPath"):
                    {
                        if (oldHostSettings != null)
                        {
                            profileDiskProuSettings.DeploymentPath = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskVhdOverwriteOnDeploy"):
                    {
                        if (oldHostSettings != null)
                        {
                            profileDiskProuSettings.OverwriteOnDeploy = e.Element.InnerText.ToBool() ?? false;
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskVmdkDeploymentPath"):
                    {
                        if (oldHostSettings != null)
                        {
                            // The VMDK deployment path and overwrite flag are written onto the
                            // legacy object's MessageQueuing section, not onto the profile disk
                            // settings.
                            oldHostSettings.MessageQueuing.DeploymentPath = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskVmdkOverwriteOnDeploy"):
                    {
                        if (oldHostSettings != null)
                        {
                            oldHostSettings.MessageQueuing.OverwriteOnDeploy = e.Element.InnerText.ToBool() ?? false;
                        }

                        handled = true;
                        break;
                    }
                case ("ProfileDiskCommunicationType"):
                    {
                        if (oldHostSettings != null)
                        {
                            // Text that does not parse leaves type at CommunicationType's zero
                            // value, and that value is assigned.
                            CommunicationType type;
                            System.Enum.TryParse(e.Element.InnerText, out type);
                            oldHostSettings.MessageQueuing.CommunicationType = type;
                        }

                        handled = true;
                        break;
                    }
                case ("MessageQueuingConnectionString"):
                    {
                        if (oldHostSettings != null)
                        {
                            oldHostSettings.MessageQueuing.ConnectionString = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationLists"):
                    {
                        if (oldHostSettings != null)
                        {
                            // Each child element of NotificationLists describes one list. Its own
                            // child nodes carry the Id, Name and Addresses fields that are read
                            // below.
                            var childNodes = e.Element.ChildNodes.Cast<XmlElement>().Select(child => child.ChildNodes).ToList();

                            foreach (XmlNodeList childNode in childNodes)
                            {
                                string listId = null;
                                string listName = null;
                                string listAddresses = null;

                                // Child names other than Id, Name and Addresses are skipped. If a
                                // name appears twice, the later value overwrites the earlier one.
                                foreach (XmlElement listItem in childNode)
                                {
                                    switch (listItem.Name)
                                    {
                                        case ("Id"):
                                            listId = listItem.InnerText;
                                            break;
                                        case ("Name"):
                                            listName = listItem.InnerText;
                                            break;
                                        case ("Addresses"):
                                            listAddresses = listItem.InnerText;
                                            break;
                                    }
                                }

                                // A list is added only when both Id and Name pass IsNotEmpty.
                                // Addresses may still be null when the element is absent.
                                if (listId.IsNotEmpty() && listName.IsNotEmpty())
                                {
                                    notificationProuSettings.Lists.Add(new NotificationList
                                    {
                                        Id = listId,
                                        Name = listName,
                                        Addresses = listAddresses
                                    });
                                }
                            }
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationEnable"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.Enable = e.Element.InnerText.ToBool() ?? false;
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationRequireSsl"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.RequireSsl = e.Element.InnerText.ToBool() ?? false;
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationSenderEmail"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.SenderEmail = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationSenderName"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.SenderName = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationSmtpHost"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.SmtpHost = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationSmtpPassword"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.SmtpPassword = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationSmtpPort"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.SmtpPort = e.Element.InnerText.ToInt32();
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationSmtpUsername"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.SmtpUsername = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationSubjectPrefix"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.SubjectPrefix = e.Element.InnerText;
                        }

                        handled = true;
                        break;
                    }
                case ("NotificationTimeoutInSeconds"):
                    {
                        if (oldHostSettings != null)
                        {
                            notificationProuSettings.TimeoutInSeconds = e.Element.InnerText.ToInt32();
                        }

                        handled = true;
                        break;
                    }
                // Names outside this table are only reported as "Ignoring". XmlSerializer keeps
                // deserializing the rest of the file either way.
                default:
                    {
                        handled = false;
                        break;
                    }
            } // switch


            System.Console.Write(" " + ((handled) ? "Updating" : "Ignoring") + "..." + System.Environment.NewLine);
        }

        /// <summary>
        /// Does nothing when the legacy file is absent, so calling Run again after a successful
        /// conversion has no effect.
        /// </summary>
        public void Run()
        {
            if (!File.Exists(LegacyHostSettingsFile.Filename))
            {
                return;
            }

            var xmlSerializer = new XmlSerializer(typeof(LegacyHostSettingsFile));
            // This subscription must come before Deserialize, because legacy-only elements are
            // seen only through this event.
            xmlSerializer.UnknownElement += HandleLegacyElements;

            try
            {
                // FileShare.ReadWrite lets other processes keep the file open for reading or
                // writing while it is being read here.
                using (FileStream reader = new FileStream(LegacyHostSettingsFile.Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var hostSettings = (LegacyHostSettingsFile)xmlSerializer.Deserialize(reader);
                    var json = JsonSerializer<LegacyHostSettingsFile>.Serialize(hostSettings);

                    // Output goes to the same path with ".legacy" appended, so "X" becomes
                    // "X.legacy". File.WriteAllText replaces any earlier file of that name.
                    File.WriteAllText($"{LegacyHostSettingsFile.Filename}.legacy", json);
                }

                // The delete sits after the using block so the read handle is closed first. It
                // runs only when deserialization and the JSON write have both succeeded.
                File.Delete(LegacyHostSettingsFile.Filename);
            }
            catch (System.InvalidOperationException)
            {
                // XmlSerializer.Deserialize reports unreadable XML, such as a file that is already
                // JSON, as InvalidOperationException. In that case the file stays in place. Other
                // exception types propagate to the caller.
                System.Console.WriteLine("Settings file does not need to be updated from XML.");
            }
        }
    }
}
