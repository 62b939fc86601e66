/*
 * Maps the XML elements app_name and installer_name onto two string properties for XmlSerializer.
 */
using System.Xml.Serialization;

namespace ProfileUnity.AspNet.Model.Collector
{
    public class FlexAppXml
    {
        [XmlElement("app_name")]
        public string ApplicationName { get; set; }

        [XmlElement("installer_name")]
        public string InstallerName { get; set; }
    }
}
