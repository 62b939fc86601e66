/*
 * A single service pulse: a name paired with the PulseState reported for it.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.HeartBeat;

namespace ProfileUnity.HeartBeat
{
    /// <summary>
    /// Generic pulse 
    /// </summary>
    public class Pulse : IPulse
    {
        public string Name { get; set; }
        public PulseState State { get; set; }
    }
}
