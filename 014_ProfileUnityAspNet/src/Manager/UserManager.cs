/*
 * Manages User entities over the generic EntityManager. Reads by field or id also attach the
 * referenced Group. CreateUser turns a directory or login identity into a new user record: it
 * chooses the "administrators" or "users" group, derives the stored name from the account name or
 * email, and passes the record to Update with the caller's userId. The remaining overrides give
 * copy names on clone, trim names, and check case-insensitive name uniqueness within a user Type.
 */
using System.Linq;
using MongoDB.Driver;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Public.Entities;
using Group = ProfileUnity.Public.Entities.Group;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Directory.Saml;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;
using System.Collections.Generic;
using ProfileUnity.Localization.Properties;
using System.Text.RegularExpressions;

namespace ProfileUnity.AspNet.Manager
{
    public class UserManager : EntityManager<User>, IUserManager
    {
        public UserManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager) :
            base(logManager, prouDatabaseManager)
        {
        }

        //Include the Group Object
        public override User GetByField(string userId, FilterDefinition<User> filter)
        {
            // A null result from the base lookup is passed through; otherwise Group is loaded by
            // GroupId so callers get the full group object.
            var entity = base.GetByField(userId, filter);
            if (entity == null) return null;

            entity.Group = ProuDatabaseManager.GetById<Group>(entity.GroupId);
            return entity;
        }

        //Include the Group Object
        public override User GetById(string userId, string id)
        {
            // Same enrichment as GetByField: a missing user returns null, and a found user gets
            // its Group loaded from GroupId.
            var entity = base.GetById(userId, id);
            if (entity == null)
                return null;

            entity.Group = ProuDatabaseManager.GetById<Group>(entity.GroupId);
            return entity;
        }

        /// <summary>
        /// makeAdmin forces the administrators group whatever SIDs the user carries.
        /// </summary>
        public User CreateUser(string userId, IUser user, bool makeAdmin = false)
        {
            // All groups are fetched with a null filter and matched by name in memory below.
            var groups = ProuDatabaseManager.GetAll(null as FilterDefinition<Group>);

            // log groups
            if (LogManager.LogLevel.HasFlag(Public.Enums.LogLevel.Debug))
            {
                // This logging runs only when Debug is enabled, and each SID entry is written as
                // "[key|value],".
                if (user.GroupSids.Count < 1)
                    LogManager.Debug("No groups found for user.");

                var groupsSt = "";
                user.GroupSids.ForEach(x => groupsSt += $"[{x.Key}|{x.Value}],");
                LogManager.Debug("User Groups: " + groupsSt);
            }

            //IsExeAdmin from the client
            var isSidAdmin = (from x in user.GroupSids.Values where RegexUtility.IsDomainAdminSid(x) select x).Any();

            // The user goes to the administrators group when makeAdmin is set or any group SID
            // value is matched by RegexUtility.IsDomainAdminSid.
            string groupName;

            if (makeAdmin || isSidAdmin)
            {
                groupName = "administrators";
            }
            else
            {
                groupName = "users";
            }

            // The group name is matched case-insensitively, and if it is not found GroupId becomes
            // "" and Group stays null.
            var group = groups.FirstOrDefault(x => x.Name.EqualsIc(groupName));

            var isUpn = user.Email.IsEmpty() || user.Email.ToLower().StartsWith(user.AccountName.ToLower()) == false;

            // LinkToLdap is set only for Active Directory and SAML users, and the password is left
            // empty.
            var entity = new User
            {
                Name = (isUpn ? user.AccountName : user.Email).ToLower(),
                LinkToLdap = user is IActiveDirectoryUser || user is ISamlUser, //false for Local and OAuth
                GroupId = group == null ? "" : group.Id,
                Group = group,
                Password = "",
                Disabled = false
            };

            LogManager.Info("Creating user '" + entity.Name + "'");

            return Update(userId, entity);
        }

        /// <summary>
        /// Uses the same copy-naming scheme as templates, checked against all users visible to
        /// userId; e.g. "ann" becomes "ann - Copy", or "ann - Copy (1)" when that is taken.
        /// </summary>
        protected override User CloneUpdates(string userId, ref User entity)
        {
            // Establish names for setting 
            var allUsers = GetAll(userId);
            var name = entity.Name;
            var title = "{0} - Copy{1}".F(name, "");
            var iteration = 1;

            while (allUsers.FirstOrDefault(x => x.Name == title) != null)
            {
                title = "{0} - Copy{1}".F(name, " ({0})".F(iteration));
                iteration++;
            }
            entity.Name = title;
            return entity;
        }

        protected override string FriendlyName(User entity) => entity.Name;

        // Remove leading and trailing whitespaces
        protected override void ScrubEntity(User entity) => entity.Name = entity.Name.Trim();

        /// <summary>
        /// Returns error messages, where an empty list means valid.
        /// </summary>
        protected override System.Collections.Generic.IList<string> Validate(User entity)
        {
            var list = new System.Collections.Generic.List<string>();
            if (entity.Name.IsEmpty())
                list.Add(Res.WmCannotBeNullOrBlank.F("Name"));

            // Uniqueness
            var name = entity.Name.ToLower();
            // Uniqueness is case-insensitive and scoped to Type, so the same name may exist once
            // per Type; the anchored, escaped regex rules out partial matches.
            var nameFilter = Builders<User>.Filter.And(
                Builders<User>.Filter.Regex(c => c.Name, new MongoDB.Bson.BsonRegularExpression($"^{Regex.Escape(name)}$", "i")),
                Builders<User>.Filter.Eq(c => c.Type, entity.Type));

            // Find the user
            var user = ProuDatabaseManager.GetByField(nameFilter);
            // A match carrying this entity's own Id is the entity itself and is not reported.
            if (user != null && user.Id != entity.Id)
                list.Add("'{0}' already exists.".F(user.Name));

            return list;
        }
    }
}
