/*
 * Event data wrapping a single session object, set once through the constructor.
 */
using ProfileUnity.Public.Interfaces.Web;
using System;

namespace ProfileUnity.Public.EventArgs
{
    public class SessionArgs : System.EventArgs
    {
        public SessionArgs(ISession session)
        {
            Session = session;
        }

        public ISession Session { get; }
    }
}
