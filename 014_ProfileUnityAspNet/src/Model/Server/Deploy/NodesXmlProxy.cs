/*
 * Defines the XML written under a ProfileDiskConfig root for XmlSerializer. The root carries a
 * version attribute, connection strings, disk and license modes, and a list of groups. Each group
 * holds virtual-disk settings as text plus assignments written as name and sid attributes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ProfileUnity.AspNet.Model.Server.Deploy
{
    [XmlRoot(ElementName = "ProfileDiskConfig")]
    public class NodesXmlProxy
    {
        /// <summary>
        /// XmlSerializer skips a member whose value equals its DefaultValue. With the "3.0"
        /// initializer, a new instance writes version="3.0", and setting it to null removes the
        /// attribute.
        /// </summary>
        [XmlAttribute(AttributeName = "version")]
        [DefaultValue(null)]
        public string Version { get; set; } = "3.0";
        public string MqConnectionString { get; set; }
        public string LicenseServerConnectionString { get; set; }
        public string FlexDiskConnectionString { get; set; }
        public string DiskMode { get; set; }
        public List<ProfileDiskConfigGroup> ProfileDiskConfigGroups { get; set; }
        public string LicenseMode { get; set; }
    }

    public class ProfileDiskConfigGroup
    {
        public List<ProfileDiskAssignment> Assignments { get; set; }
        public string MultiSession { get; set; }
        public string VirtualDiskCompression { get; set; }
        public string VirtualDiskFormat { get; set; }
        public string VirtualDiskPath { get; set; }
        public string VirtualDiskSizeInGb { get; set; }
    }

    /// <summary>
    /// Renames each item of an Assignments list from the class name to an Assignment element.
    /// </summary>
    [XmlType(TypeName = "Assignment")]
    public class ProfileDiskAssignment
    {
        /// <summary>
        /// With DefaultValue(null), a null name or sid is left out entirely instead of being
        /// written as an empty attribute.
        /// </summary>
        [XmlAttribute(AttributeName = "name")]
        [DefaultValue(null)]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "sid")]
        [DefaultValue(null)]
        public string Sid { get; set; }
    }
}
