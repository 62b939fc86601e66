using System;

namespace Messages
{
    /// <summary>
    /// Base of every message sent over the broker: an id and the host, address and time it was
    /// sent from.
    /// </summary>
    public abstract class ProfileUnityMessage
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string FromHost { get; set; }

        public string FromIp { get; set; }

        public DateTime FromDate { get; set; }
    }
}
