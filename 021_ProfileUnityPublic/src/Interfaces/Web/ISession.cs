/*
 * A disposable web session: a Guid id, claims, credentials, user details, client address and
 * agent, free-form tags, and an expiry time, with an OnExpire event.
 */
#region

using ProfileUnity.Public.Interfaces.Security.Credentials;
using System;
using System.Collections.Generic;
using System.Security.Claims;

#endregion

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface ISession : IDisposable
    {
        IEnumerable<Claim> Claims { get; set; }
        ICredentials Credentials { get; }
        /// <summary>
        /// ExpireOn has a setter, so a holder of the session can move its expiry by assigning a new
        /// time.
        /// </summary>
        DateTime ExpireOn { get; set; }
        Guid Id { get; }
        IList<string> Tags { get; }
        string UserAgent { get; }
        string UserHostAddress { get; }
        string UserId { get; }
        string Username { get; }
        event EventHandler OnExpire;
    }
}
