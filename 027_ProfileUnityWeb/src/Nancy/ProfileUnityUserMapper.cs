using System;
using System.Collections.Generic;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Security;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Web;

using User = ProfileUnity.Public.Entities.User;

namespace ProfileUnity.Web.Nancy
{
    /// <summary>
    /// An implementation of Nancy's IUserMapper
    /// </summary>
    public class ProfileUnityUserMapper : IProfileUnityUserMapper, IUserMapper
    {
        /// <summary>
        /// Used only in Add to decide whether the admin claim is granted.
        /// </summary>
        private IRoleManager RoleManager { get; }

        /// <summary>
        /// Guards every read and write of _userMaps, since Dictionary is not safe for concurrent
        /// use.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by session id; entries live until ClearMappings, nothing here removes a single
        /// one.
        /// </summary>
        private readonly IDictionary<Guid, IUserIdentity> _userMaps = new Dictionary<Guid, IUserIdentity>();

        public ProfileUnityUserMapper(IRoleManager roleManager)
        {
            RoleManager = roleManager;
        }

        /// <summary>
        /// <see cref="IUserMapper"/>
        /// </summary>
        /// <param name="identifier">Guid</param>
        /// <param name="context">As specified</param>
        /// <returns>As specified</returns>
        public IUserIdentity GetUserFromIdentifier(Guid identifier, NancyContext context)
        {
            // Reads go under the same lock as Add so a lookup never sees the dictionary
            // mid-update.
            lock (_lock)
            {
                // Returns null for an unknown id, which Nancy forms authentication treats as not
                // signed in.
                return _userMaps.ContainsKey(identifier) ? _userMaps[identifier] : null;
            }
        }

        /// <see cref="IProfileUnityUserMapper"/>
        /// <summary>
        /// Adds a new user mapping between Guid and IUserIdentity
        /// </summary>
        /// <param name="session">This is a UID</param>
        /// <param name="user">Session user</param>
        /// <param name="otherClaims">Other claims that should be applied to this IUserIdentity</param>
        /// <param name="credentials">Credentials used to authenticate.</param>
        public void Add(ISession session, User user, IList<string> otherClaims, ICredentials credentials)
        {
            lock (_lock)
            {
                var claims = new List<string>();

                // The admin claim is decided once here at sign-in; role changes later do not alter
                // an existing mapping.
                if (RoleManager.IsAdmin(user, credentials))
                    claims.Add("admin");

                if (user.LinkToLdap)
                    claims.Add("link-to-ldap");

                // Id and session claims are always present, so the list is never empty even with
                // no roles.
                claims.Add("id:" + user.Id);
                claims.Add($"sessionId:{session.Id}");

                // Extra claims are appended after the built-in ones; duplicates are kept, not
                // merged.
                if (otherClaims != null && otherClaims.Count > 0)
                    otherClaims.ForEach(c => claims.Add(c));

                var identity = new ProfileUnityUserIdentity
                {
                    UserName = user.Name,
                    Claims = claims
                };

                // The session gets the same list object as the identity, so both share one set of
                // claims.
                session.Claims = identity.Claims;

                // Dictionary.Add throws if this session id is already mapped, so each session may
                // be added only once.
                _userMaps.Add(session.Id, identity);
            }
        }

        /// <summary>
        /// Drops every mapping, signing out all users at once.
        /// </summary>
        public void ClearMappings()
        {
            lock (_lock)
            {
                _userMaps.Clear();
            }
        }
    }
}
