/*
 * Manages portability rulesets as entities by filling in the permission, cloning, naming,
 * scrubbing and validation hooks of the EntityManager base class. Write checks consult the role
 * manager. Clone names are made unique against the rulesets this user can see. Validation looks up
 * a case-insensitive whole-name match in the database to reject duplicates.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.Manager
{
    public class PortabilityManager : EntityManager<PortabilityRuleset>, IPortabilityManager
    {
        private readonly IRoleManager _roleManager;

        public PortabilityManager(ILogManager logManager, IRoleManager roleManager, IProuDatabaseManager prouDatabaseManager) : base(logManager, prouDatabaseManager)
        {
            _roleManager = roleManager;
        }

        /// <summary>
        /// Admins pass straight through. For anyone else, only the last value of the user's
        /// configuration permissions is checked, and a null value also lets the write go ahead.
        /// </summary>
        protected override PortabilityRuleset CheckWritePermissions(string userId, PortabilityRuleset entity)
        {
            var user = GetUserById(userId);
            if (_roleManager.IsAdmin(user, null))
            {
                return entity;
            }

            var permissions = _roleManager.GetConfigurationPermissions(user.Id).Values.LastOrDefault();
            if (permissions == null)
            {
                return entity;
            }

            // A non-null permission set that lacks update-ruleset blocks the write by throwing
            // instead of returning.
            if (!permissions.Contains("update-ruleset"))
            {
                throw new UserAccessDeniedException("User does not have permission to update.");
            }

            return entity;
        }

        /// <summary>
        /// Candidate names are checked only against the rulesets GetAll returns for this user, so
        /// uniqueness holds within that set. The counter starts at 1 and rises until no name
        /// matches, and the chosen name is written back into the passed entity.
        /// </summary>
        protected override PortabilityRuleset CloneUpdates(string userId, ref PortabilityRuleset entity)
        {
            var entities = GetAll(userId);
            var name = entity.Name;
            var newName = "{0} - Copy{1}".F(name, "");
            var i = 1;
            while (entities.FirstOrDefault(x => x.Name == newName) != null)
            {
                newName = "{0} - Copy{1}".F(name, " ({0})".F(i));
                i++;
            }

            entity.Name = newName;
            return entity;
        }

        protected override string FriendlyName(PortabilityRuleset entity)
        {
            return entity.Name;
        }

        protected override void ScrubEntity(PortabilityRuleset entity)
        {
            entity.Name = entity.Name.Trim();
        }

        protected override IList<string> Validate(PortabilityRuleset entity)
        {
            var errors = new List<string>();

            if (entity.Name.IsEmpty())
            {
                errors.Add(Res.WmCannotBeNullOrBlank.F("Name"));
            }

            // Check name duplication
            var pattern = entity.Name.ToLower();
            // The name is escaped and anchored at both ends with the case-insensitive flag. Only a
            // match on the whole name, differing at most in letter case, is found, and regex
            // characters in the name are matched literally.
            var regex = new BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(pattern) + "$", "i");
            var filter = Builders<PortabilityRuleset>.Filter.Regex(c => c.Name, regex);
            var configByName = ProuDatabaseManager.GetByField<PortabilityRuleset>(filter);
            // Comparing Ids lets a ruleset keep its own name when it is updated. A match on a
            // different ruleset adds an error that quotes the stored name.
            if (configByName != null && configByName.Id != entity.Id)
            {
                errors.Add("'{0}' already exists.".F(configByName.Name));
            }

            // An empty list means the entity passed validation.
            return errors;
        }
    }
}
