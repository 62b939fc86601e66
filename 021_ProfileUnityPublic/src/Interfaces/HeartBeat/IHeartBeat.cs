/*
 * Lets a component report its health, where Pulse returns a state under the component's PulseId.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.HeartBeat
{
    public interface IHeartBeat
    {
        string PulseId { get; }
        PulseState Pulse();
    }
}
