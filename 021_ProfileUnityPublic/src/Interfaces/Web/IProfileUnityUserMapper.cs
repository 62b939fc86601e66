/*
 * A map from a Guid identifier to a ClaimsPrincipal, filled by Add from a session, user, extra
 * claim strings and credentials, and emptied by ClearMappings.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IProfileUnityUserMapper
    {
        ClaimsPrincipal GetUserFromIdentifier(Guid identifier);
        void Add(ISession session, User user, IList<string> otherClaims, ICredentials credentials);
        void ClearMappings();
    }
}
