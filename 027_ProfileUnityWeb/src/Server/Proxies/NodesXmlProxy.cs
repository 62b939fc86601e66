/*
 * Defines the XML shape of a ProfileDiskConfig document for XmlSerializer. Properties without
 * attributes become child elements named after the property, each disk group list becomes a
 * ProfileDiskConfigGroups element holding ProfileDiskConfigGroup children, and each assignment is
 * written as an Assignment element with name and sid attributes. Sizes and flags are kept as
 * strings, so the text goes out exactly as it was assigned.
 */
#region

using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

#endregion

namespace ProfileUnity.Web.Server.Proxies
{
    [XmlRoot(ElementName = "ProfileDiskConfig")]
    public class NodesXmlProxy
    {
        /// <summary>
        /// XmlSerializer leaves out a value that equals its DefaultValue; since the initializer is
        /// "3.0" and not null, a new object writes version="3.0", while setting Version to null
        /// drops the attribute.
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

    [XmlType(TypeName = "Assignment")]
    public class ProfileDiskAssignment
    {
        /// <summary>
        /// With DefaultValue(null), a null Name or Sid is left out of the output instead of being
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
