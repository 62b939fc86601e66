/*
 * Presents a User entity to clients by reading most values live from the wrapped user, and adds
 * two settable fields, the password-change hint and the permission list, that callers must fill
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Server.Proxies
{
    internal class UserProxy : EntityProxy
    {
        private readonly User _user;

        public UserProxy(User user) : base(user)
        {
            _user = user;
        }

        /// <summary>
        /// Builds a new GroupProxy on each read, or returns null when the user has no group.
        /// </summary>
        public GroupProxy Group =>
            _user.Group == null ? null : new GroupProxy(_user.Group);

        public string GroupId => _user.GroupId;

        /// <summary>
        /// Gives an empty string for an empty name; otherwise it hashes the lower-cased name, so
        /// "Bob" and "bob" give the same link.
        /// </summary>
        public string ImageLink =>
            _user.Name.IsEmpty() ? "" : _user.Name.ToLower().ToSha1Sum();

        public UserCategoryType Type => _user.Type;
        public string TypeName => _user.Type.ToString();
        /// <summary>
        /// Returns null when UserLogs is empty; otherwise it takes DateLogin from the last entry.
        /// With three logs, index 2 is used, so the result is the latest logon only if the list is
        /// in time order.
        /// </summary>
        public DateTime? LastLogon => _user.UserLogs.Count == 0 ? (DateTime?) null : _user.UserLogs[_user.UserLogs.Count-1].DateLogin;
        public bool LinkToLdap => _user.LinkToLdap;
        public string Name => _user.Name;

        public bool PasswordChangeRecommended { get; set; }
        public IList<string> Permissions { get; set; }
    }
}
