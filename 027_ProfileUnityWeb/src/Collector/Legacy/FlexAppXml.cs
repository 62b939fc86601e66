/*
 * Maps a legacy inventory flexapp element's app_name and installer_name children onto two strings.
 */
using System.Xml.Serialization;

namespace ProfileUnity.Web.Collector.Legacy
{
    public class FlexAppXml
    {
        [XmlElement("app_name")]
        public string ApplicationName { get; set; }

        [XmlElement("installer_name")]
        public string InstallerName { get; set; }
    }
}
