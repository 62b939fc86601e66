/*
 * Builds a claims principal for each logged-in session and keeps it in an in-memory map keyed by
 * session Id, so a user can later be resolved from that identifier. Every read and write of the
 * map happens under one lock object, and ClearMappings drops all entries at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet
{
    public class ProfileUnityUserMapper : IProfileUnityUserMapper
    {
        private ProfileUnity.Public.Interfaces.Entity.Managers.IRoleManager RoleManager { get; }
        private readonly object _lock = new object();
        /// <summary>
        /// Entries are added only by Add and removed only by ClearMappings.
        /// </summary>
        private readonly IDictionary<Guid, ClaimsPrincipal> _userMaps = new Dictionary<Guid, ClaimsPrincipal>();

        public ProfileUnityUserMapper(IRoleManager roleManager)
        {
            RoleManager = roleManager;
        }

        public ClaimsPrincipal GetUserFromIdentifier(Guid identifier)
        {
            lock (_lock)
            {
                ClaimsPrincipal result;
                // An unknown identifier returns null rather than throwing.
                return _userMaps.TryGetValue(identifier, out result) ? result : null;
            }
        }

        public void Add(ISession session, User user, IList<string> otherClaims, ICredentials credentials)
        {
            lock (_lock)
            {
                var claims = new List<Claim>
                             {
                                 new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.Name), 
                                 new Claim("id", user.Id), 
                                 new Claim("sessionId", session.Id.ToString()),
                             };
                // Each extra claim string becomes a role claim. The admin and link-to-ldap roles
                // are appended after them when the checks below hold.
                claims.AddRange(otherClaims.Select(c => new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", c)));
                if (RoleManager.IsAdmin(user, credentials))
                    claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "admin"));

                if (user.LinkToLdap)
                    claims.Add(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "link-to-ldap"));

                // The session receives the same claim list before the principal is stored.
                // Dictionary.Add throws for a session Id that is already present, and by then
                // session.Claims has already been replaced.
                session.Claims = claims;

                // A non-empty authentication type makes the identity report IsAuthenticated as
                // true.
                var identity = new ClaimsIdentity(claims, "Custom");
                _userMaps.Add(session.Id, new ClaimsPrincipal(identity));
            }
        }

        public void ClearMappings()
        {
            lock (_lock) {
                _userMaps.Clear();
            }
        }
    }
}
