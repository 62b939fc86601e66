/*
 * Captures a web session's id, user agent and client host address as read-only strings, fixed when
 * constructed.
 */
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Audit
{
    internal class SessionDetailProxy
    {
        public string SessionId { get; }
        public string UserAgent { get; }
        public string UserHostAddress { get; }

        public SessionDetailProxy(ISession session)
        {
            UserHostAddress = session.UserHostAddress;
            UserAgent = session.UserAgent;
            // The id is stored as its ToString text.
            SessionId = session.Id.ToString();
        }
    }
}
