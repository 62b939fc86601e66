/*
 * Manages stored User entities on top of EntityManager. Single-user lookups attach the user's
 * Group after the base fetch. CreateUser turns a directory user into a stored User, choosing the
 * administrators or users group, and saves it through Update. The overrides name clones, trim
 * names, and reject a name that is empty or already taken within the same Type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Directory.Saml;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;
using ProfileUnity.Localization.Properties;

namespace ProfileUnity.Web.Entities
{
    /// <summary>
    /// UserManager CRUD, etc.
    /// </summary>
    public class UserManager : EntityManager<User>, IUserManager
    {
        public UserManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager) : base(logManager, prouDatabaseManager)
        {
        }

        /// <see cref="EntityManager{T}"/>
        public override User GetByField(string userId, Expression<Func<User, bool>> expression)
        {
            // The base fetch does not fill Group, so it is loaded here from GroupId. A missing
            // user returns null before that lookup runs.
            User user = base.GetByField(userId, expression);
            if (user == null)
                return null;

            user.Group = ProuDatabaseManager.GetById<Group>(user.GroupId);

            return user;
        }

        /// <see cref="EntityManager{T}"/>
        public override User GetById(string userId, string id)
        {
            User user = base.GetById(userId, id);
            if (user == null)
                return null;

            user.Group = ProuDatabaseManager.GetById<Group>(user.GroupId);

            return user;
        }

        /// <summary>
        /// makeAdmin forces the administrators group even when no admin SID is found.
        /// </summary>
        public User CreateUser(string userId, IUser user, bool makeAdmin = false)
        {
            /*
             * Logic: any user with '-512' in one of its SIDs is an administrator.
             */
            IEnumerable<Group> groups = ProuDatabaseManager.GetAll<Group>();
            
            // The group list string is built only when Debug logging is on, so the cost is skipped
            // otherwise.
            if (LogManager.LogLevel.HasFlag(LogLevel.Debug))
            {
                if (user.GroupSids.Count < 1)
                    LogManager.Debug("No groups found for user.");

                string groupsSt = "";
                user.GroupSids.ForEach(x => { groupsSt += "[" + x.Key + "|" + x.Value + "],"; });

                LogManager.Debug("User Groups: " + groupsSt);
            }

            bool isAdmin = user.GroupSids.Values.Any(g => g.Matches(RegexUtility.DomainAdminSid));

            // Group names are compared case-insensitively. If no stored group has the chosen name,
            // the user gets an empty GroupId and a null Group.
            string groupName = makeAdmin || isAdmin ? "administrators" : "users";
            Group group = groups.FirstOrDefault(x => x.Name.EqualsIc(groupName));

            // The email becomes the name only when it starts with the account name, ignoring case.
            // For example, account 'abc' with email 'abc@d' gives 'abc@d', but with email 'xyz@d'
            // it gives 'abc'.
            bool noDomain = user.Email.IsEmpty() || !user.Email.ToLower().StartsWith(user.AccountName.ToLower());

            // Directory and SAML users are flagged as linked, and the password is left empty.
            var newUser = new User
            {
                Name = (noDomain ? user.AccountName : user.Email).ToLower(),
                LinkToLdap = user is IActiveDirectoryUser || user is ISamlUser,
                GroupId = group == null ? "" : group.Id,
                Group = group,
                Password = "",
                Disabled = false
            };

            LogManager.Info("Creating user '{0}'".F(newUser.Name));

            return Update(userId, newUser);
        }

        /// <summary>
        /// Tries 'Name - Copy', then ' (1)', ' (2)' and so on until no existing user has that exact
        /// case-sensitive name. For example, if 'ops - Copy' is taken, a clone of 'ops' becomes
        /// 'ops - Copy (1)'.
        /// </summary>
        protected override User CloneUpdates(string userId, ref User entity)
        {
            IList<User> items = GetAll(userId);

            string originalText = entity.Name;
            string updatedText = "{0} - Copy{1}".F(originalText, "");
            int count = 1;

            while (items.FirstOrDefault(x => x.Name == updatedText) != null)
            {
                updatedText = "{0} - Copy{1}".F(originalText, " ({0})".F(count));
                count++;
            }

            entity.Name = updatedText;

            return entity;
        }

        protected override string FriendlyName(User entity)
        {
            return entity.Name;
        }

        protected override void ScrubEntity(User entity)
        {
            entity.Name = entity.Name.Trim();
        }

        protected override IList<string> Validate(User entity)
        {
            List<string> errors = new();
            if (entity.Name.IsEmpty())
            {
                errors.Add(Res.WmCannotBeNullOrBlank.F("Name"));
            }

            // Make sure no one already has this name.
            string find = entity.Name.ToLower();
            // The duplicate check is limited to the same Type, so equal names under different
            // types pass. A match on the entity's own Id is allowed, so an update can keep its
            // name.
            User test = ProuDatabaseManager.GetByField<User>(c => c.Name.ToLower() == find && c.Type == entity.Type);

            if (test != null && test.Id != entity.Id)
            {
                errors.Add("'{0}' already exists.".F(test.Name));
            }

            return errors;
        }
    }
}
