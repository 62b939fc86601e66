/*
 * Manages Group records with the shared entity flow. It trims names before validation, requires a
 * non-empty name that no other group uses ignoring case, and names copies Name - Copy, then Name -
 * Copy (1), Name - Copy (2) until one is free.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Web.Entities
{
    public class GroupManager : EntityManager<Group>, IGroupManager
    {
        public GroupManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager) : base(logManager, prouDatabaseManager)
        {
        }

        protected override Group CloneUpdates(string userId, ref Group entity)
        {
            // The copy name is checked against every group GetAll returns, using exact comparison.
            var existing = GetAll(userId);
            var name = entity.Name;
            var dynamicName = "{0} - Copy{1}".F(name, "");
            var counter = 1;
            while (true)
            {
                if (existing.FirstOrDefault(x => x.Name == dynamicName) == null) break;
                dynamicName = "{0} - Copy{1}".F(name, " ({0})".F(counter));
                counter++;
            }

            entity.Name = dynamicName;
            return entity;
        }

        protected override string FriendlyName(Group entity)
        {
            return entity.Name;
        }

        protected override void ScrubEntity(Group entity)
        {
            // Trimming keeps a null name as null, leaving Validate to report it as blank.
            entity.Name = entity.Name?.Trim();
        }

        protected override IList<string> Validate(Group entity)
        {
            var exceptions = new List<string>();

            if (entity.Name.IsEmpty())
                exceptions.Add(Res.WmCannotBeNullOrBlank.F("Name"));

            // Lowercasing both sides makes Admins and admins collide. The entity's own record,
            // matched by Id, is not treated as a conflict, so re-saving is allowed.
            var find = entity.Name?.ToLower() ?? string.Empty;
            var entityWithName = ProuDatabaseManager.GetByField<Group>(c => c.Name.ToLower() == find);
            if (entityWithName != null && entityWithName.Id != entity.Id)
                exceptions.Add("'{0}' already exists.".F(entityWithName.Name));

            return exceptions;
        }
    }
}
