using Messages;

namespace ProfileUnity.MessageBroker.Messages
{
    /// <summary>
    /// Tells the other nodes that the settings in the database have changed.
    /// </summary>
    public class Settings : ProfileUnityMessage
    {
    }
}
