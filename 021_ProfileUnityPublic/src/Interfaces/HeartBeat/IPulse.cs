/*
 * One named check and the state it reported.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.HeartBeat
{
    public interface IPulse
    {
        string Name { get; set; }

        PulseState State { get; set; }
    }
}
