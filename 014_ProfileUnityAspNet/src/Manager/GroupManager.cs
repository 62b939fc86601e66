using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using Group = ProfileUnity.Public.Entities.Group;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.Manager
{
    /// <summary>
    /// Provides management methods for groups.
    /// </summary>
    public class GroupManager : EntityManager<Group>, IGroupManager
    {
        /// <summary>
        /// Default Constructor.
        /// </summary>
        public GroupManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager)
            : base(logManager, prouDatabaseManager) { }

        #region Entity-Required Methods
        /// <summary>
        /// Calculates a new, usable name for the cloned object.
        /// </summary>
        /// <param name="userId">If provided, ensures only allowed/owned items will be returned.</param>
        /// <param name="entity"></param>
        protected override Group CloneUpdates(string userId, ref Group entity)
        {
            // Get current list
            IList<Group> list = GetAll(userId);

            // The name is read before the loop, so every candidate is built from the original name
            // and suffixes never pile up.
            string origName = entity.Name;
            string title = "{0} - Copy{1}".F(origName, "");

            // Candidates run "X - Copy", then "X - Copy (1)" and up; only groups visible to this
            // user are checked.
            var counter = 1;
            while (list.FirstOrDefault(x => x.Name == title) is not null)
            {
                title = "{0} - Copy{1}".F(origName, " ({0})".F(counter));
                counter++;
            }

            entity.Name = title;

            return entity;
        }

        /// <summary>
        /// Returns a "friendly", human-readable name for the specified <see cref="Entity"/>.
        /// </summary>
        protected override string FriendlyName(Group entity) => 
            entity.Name;

        protected override void ScrubEntity(Group entity)
        {
            // Trimming here means a name with outer spaces is stored the same way as the name
            // without them.
            entity.Name = entity.Name?.Trim();
        }

        /// <summary>
        /// Returns whether the passed <see cref="Group"/> is a valid object or not, in accordance with user-defined validation.
        /// </summary>
        protected override IList<string> Validate(Group entity)
        {
            // An empty list means the group is valid; every failed rule adds one message.
            var errorList = new List<string>();

            // Validate Name
            if (entity.Name.IsEmpty())
            {
                errorList.Add(Res.WmCannotBeNullOrBlank.F("Name"));
            }

            // Validate name uniqueness
            string name = entity.Name?.ToLower() ?? string.Empty;
            // Regex.Escape makes regex characters in the name match literally; the anchors and the
            // "i" option give a whole-name, case-insensitive match.
            FilterDefinition<Group> lcNameFilter = Builders<Group>.Filter.Regex(c => c.Name, new BsonRegularExpression("^" + Regex.Escape(name) + "$", "i"));
            Group duplicateGroup = ProuDatabaseManager.GetByField(lcNameFilter);
            // A match with the same Id is the group being updated, so keeping its own name is
            // allowed.
            if (duplicateGroup is not null && duplicateGroup.Id != entity.Id)
            {
                errorList.Add("'{0}' already exists.".F(duplicateGroup.Name));
            }

            return errorList;
        }
        #endregion
    }
}
