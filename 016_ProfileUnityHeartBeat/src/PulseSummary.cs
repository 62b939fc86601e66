using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.HeartBeat;

namespace ProfileUnity.HeartBeat
{
    /// <summary>
    /// Adds the local-node flag to the shared summary shape.
    /// </summary>
    public class PulseSummary : SelfPulseSummary, IPulseSummary
    {
        /// <summary>
        /// Pulse summary of local machine is always true
        /// </summary>
        public bool IsLocal { get; set; }

    }
}
