/*
 * Wraps a User entity for display, reading most values from the entity on each access. It adds a
 * group wrapper, an image key from the name, the last logon time, and settable permission and
 * password-change fields.
 */
using System;
using ProfileUnity.AspNet.Model.Server.Group;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Model.Server.User
{
    class UserProxy : EntityProxy
    {
        readonly Public.Entities.User _user;

        public UserProxy(Public.Entities.User user) : base(user)
        {
            _user = user;
        }

        /// <summary>
        /// Builds a new GroupProxy on every read, or null when the user has no group.
        /// </summary>
        public GroupProxy Group => _user.Group != null ? new GroupProxy(_user.Group) : null;
        public string GroupId => _user.GroupId;
        /// <summary>
        /// The name is lower-cased before hashing, so "Admin" and "admin" give the same link; an
        /// empty name gives "".
        /// </summary>
        public string ImageLink => _user.Name.IsEmpty() ? "" : _user.Name.ToLower().ToSha1Sum();
        public UserCategoryType Type => _user.Type;
        public string TypeName => _user.Type.ToString();
        /// <summary>
        /// Takes the last entry of UserLogs, so it relies on list order: logs [A, B] give B's
        /// DateLogin, and an empty list gives null.
        /// </summary>
        public DateTime? LastLogon => _user.UserLogs.Count == 0 ? (DateTime?)null : _user.UserLogs[_user.UserLogs.Count - 1].DateLogin;
        public bool LinkToLdap => _user.LinkToLdap;
        public string Name => _user.Name;
        public bool PasswordChangeRecommended { get; set; }
        public System.Collections.Generic.IList<string> Permissions { get; set; }
    }
}
