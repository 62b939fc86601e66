/*
 * Records one logged event: when and where it happened, who triggered it, its processing time,
 * result, tag and virtual center server.
 */
using System;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class EventProxy : IEvent
    {
        public DateTime Time { get; set; }
        public string Name { get; set; }
        public string Machine { get; set; }
        public string User { get; set; }
        public string Node { get; set; }
        /// <summary>
        /// Stored as an int, with no unit fixed by this class.
        /// </summary>
        public int ProcessTime { get; set; }
        public string Objects { get; set; }
        public string Result { get; set; }
        public string Tag { get; set; }
        public string VcServerName { get; set; }
    }
}
