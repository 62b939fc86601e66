#region

using ProfileUnity.Public.Interfaces.Manager;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    /// <summary>
    /// Heartbeat interval, stored under an XML element name that differs from the property.
    /// </summary>
    public interface IHeartBeatMonitorProuSettings : IProuSettings, ISaveSettings
    {
        /// <summary>
        /// The interval at which the HeartBeatMonitor will be invoked.
        /// </summary>
        [XmlElement(ElementName = "HeartBeatMonitorIntervalInMS")]
        long
            IntervalInMs
        { get; set; }
    }
}
