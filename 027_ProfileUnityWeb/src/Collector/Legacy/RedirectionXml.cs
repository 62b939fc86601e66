/*
 * Maps one legacy redirection element. The XML and property names differ: current_target binds to
 * CurrentLocation and target binds to TargetLocation.
 */
using System.Xml.Serialization;

namespace ProfileUnity.Web.Collector.Legacy
{
    public class RedirectionXml
    {
        [XmlElement("shell_folder")]
        public string ShellFolder { get; set; }

        [XmlElement("current_target")]
        public string CurrentLocation { get; set; }

        [XmlElement("target")]
        public string TargetLocation { get; set; }

        [XmlElement("state")]
        public string State { get; set; }
    }
}
