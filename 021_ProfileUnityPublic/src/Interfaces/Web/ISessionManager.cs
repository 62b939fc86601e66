/*
 * Contract for tracking web sessions: it creates one from a client's address, user agent and
 * credentials, looks up credentials by session id as a string or Guid, expires or extends a
 * session, tags it, and raises events on creation and expiry.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Security.Credentials;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface ISessionManager
    {
        ICredentials this[string sessionId] { get; }
        ICredentials this[Guid sessionId] { get; }

        uint WebSessionTimeoutInMinutes { get; }

        void Clear();
        bool ContainsId(Guid sessionId);

        ISession Create(string userHostAddress, string userAgent, ICredentials credentials, IUser adUser = null, IDictionary<string, object> samlAttributes = null);
        void Expire(Guid sessionId);
        void ExtendExpiration(Guid sessionId);

        /// <summary>
        /// Tag members take the session id as a string, while the expiry members take a Guid.
        /// </summary>
        void AddTag(string sessionId, string tag);
        void RemoveTag(string sessionId, string tag);
        bool TagExists(string sessionId, string tag);
        void ClearTags(string sessionId);

        event EventHandler<SessionArgs> OnCreate;
        event EventHandler<SessionArgs> OnExpire;

        void UpdatePassword(string sessionId, System.Security.SecureString newPassword);
        void UpdatePassword(Guid sessionId, System.Security.SecureString newPassword);
    }
}
