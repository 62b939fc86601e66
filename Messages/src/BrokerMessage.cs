using ProfileUnity.Public.Interfaces.MessageBroker;

namespace Messages
{
    /// <summary>
    /// Hands a received message, or a reply, to the handlers.
    /// </summary>
    public class BrokerMessage : IBrokerMessage
    {
        public object Message { get; set; }
    }
}
