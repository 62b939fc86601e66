#region

using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Web.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace ProfileUnity.Web.Entities {
    /// <summary>
    /// Rule sets, which need a unique, case-insensitive name and update rights to change.
    /// </summary>
    public class PortabilityManager : EntityManager<PortabilityRuleset>, IPortabilityManager {
        private readonly IRoleManager _roleManager;

        public PortabilityManager(ILogManager logManager, IRoleManager roleManager, IProuDatabaseManager prouDatabaseManager) : base(logManager, prouDatabaseManager) {
            _roleManager = roleManager;
        }

        /// <summary>
        /// Admins skip the check. Others need "update-ruleset" in the last permission list that
        /// GetConfigurationPermissions returns; if that list is absent, access is denied.
        /// </summary>
        protected override PortabilityRuleset CheckWritePermissions(string userId, PortabilityRuleset entity) {
            User user = GetUserById(userId);

            //Administrators may always update, no further checks needed.
            if (_roleManager.IsAdmin(user)) return entity;

            IList<string> roles = _roleManager.GetConfigurationPermissions(user.Id).Values.LastOrDefault();

            if (roles == null || !roles.Contains("update-ruleset"))
                throw new UserAccessDeniedException("User does not have permission to update.");

            return entity;
        }

        /// <summary>
        /// Same copy naming as settings keys: "X - Copy", then "X - Copy (1)", "(2)" and so on,
        /// compared exactly against existing names.
        /// </summary>
        protected override PortabilityRuleset CloneUpdates(string userId, ref PortabilityRuleset entity) {
            IList<PortabilityRuleset> list = GetAll(userId);
            //Automatically assume we will add a copy suffix to our name of pasted policy
            string oldTitle = entity.Name;

            //First determine our new title.  If name is in use, really it will only happen once, we simply increment and lets go.
            //This while loop is just for the case when a user may have copied and renamed to "Bob - Copy", but the title is already in use
            //and a second copy appended the suffix of "Bob - Copy (1)", keep looping until we determine we found a unique one.
            string newTitle = $"{oldTitle} - Copy{""}";
            int count = 1;
            while (list.FirstOrDefault(x => x.Name == newTitle) != null) {
                //This will keep looping and incrementing suffix until we find an open title for pasted name
                newTitle = $"{oldTitle} - Copy{$" ({count})"}";
                count++;
            }

            //Set our name
            entity.Name = newTitle;

            return entity;
        }

        protected override string FriendlyName(PortabilityRuleset entity) {
            return entity.Name;
        }

        protected override void ScrubEntity(PortabilityRuleset entity) {
            // Trimming happens before Validate, so names made only of whitespace reach the
            // emptiness check as empty, and the uniqueness check compares trimmed names.
            entity.Name = entity.Name.Trim();
        }

        protected override IList<string> Validate(PortabilityRuleset entity) {
            List<string> errors = new List<string>();

            //Name is required
            if (entity.Name.IsEmpty()) errors.Add(Res.WmCannotBeNullOrBlank.F("Name"));

            //Enforce ensuring that no other object exists with the same name, and not this exact object
            //because our current entity will already exist in database with same name and will find itself.
            string find = entity.Name.ToLower();
            PortabilityRuleset other = ProuDatabaseManager.GetByField<PortabilityRuleset>(c => c.Name.ToLower() == find);
            if (other != null && other.Id != entity.Id)
                errors.Add($"'{other.Name}' already exists.");

            //Return errors if any exist

            return errors;
        }
    }
}
