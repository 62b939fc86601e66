/*
 * Manages Filter records on top of the shared entity flow, adding credential filling on lookup,
 * role-based write checks, copy naming and name rules. GetById returns null for an unknown id. For
 * a filter that has a client id but no secret, GetById attaches data from the stored Azure AD
 * settings. Names are trimmed before validation, must be non-empty and must be unique ignoring
 * case.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Web.Exceptions;

namespace ProfileUnity.Web.Entities
{
    public class FilterManager : EntityManager<Filter>, IFilterManager
    {
        private readonly IRoleManager _roleManager;
        private readonly IKeyValueManager _keyValueManager;

        public FilterManager(ILogManager logManager, IRoleManager roleManager,
            IProuDatabaseManager prouDatabaseManager, IKeyValueManager keyValueManager) : base(logManager, prouDatabaseManager)
        {
            _roleManager = roleManager;
            _keyValueManager = keyValueManager;
        }

        public override Filter GetById(string userId, string id)
        {
            var filter = ProuDatabaseManager.GetById<Filter>(id);
            if (filter == null) return null;
            
            // Only filters with a client id and no secret are filled. The matching app
            // registration is found by client id ignoring case, and its tenant, client id, secret
            // and cloud type are serialized to JSON and passed through AesEncrypt into
            // ClientSecret. Without settings or a match, the filter is returned as loaded.
            if (filter.ClientId.IsNotEmpty() && filter.ClientSecret.IsEmpty())
            {
                var settings = _keyValueManager.GetByKey<AzureADSettings>(userId, "azure-ad-settings", false);
                if (settings != null && settings.AppRegistrations != null && settings.AppRegistrations.Any())
                {
                    var match = settings.AppRegistrations
	                    .Where(x => x.ClientId.Equals(filter.ClientId, System.StringComparison.CurrentCultureIgnoreCase))
	                    .FirstOrDefault();
                    if (match != null)
                    {
                        var model = new { match.TenantId, match.ClientId, match.ClientSecret, match.CloudType };
                        filter.ClientSecret = model.ToJson().AesEncrypt();
                    }
                }
            }

            return filter;
        }

        protected override Filter CheckWritePermissions(string userId, Filter entity)
        {
            var user = GetUserById(userId);

            if (_roleManager.IsAdmin(user))
            {
                return entity;
            }

            // Non-admins are judged by the last value of their configuration permission map. With
            // no such value the write is allowed; otherwise the set must contain update-filter.
            var effectivePermissions = _roleManager.GetConfigurationPermissions(user.Id).Values.LastOrDefault();
            if (effectivePermissions == null) return entity;

            if (!effectivePermissions.Contains("update-filter"))
                throw new UserAccessDeniedException("User does not have permission to update.");

            return entity;
        }

        /// <summary>
        /// Picks the first free copy name. For a filter named Reports it tries Reports - Copy, then
        /// Reports - Copy (1), Reports - Copy (2) and so on, comparing exactly against every filter
        /// GetAll returns.
        /// </summary>
        protected override Filter CloneUpdates(string userId, ref Filter entity)
        {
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

        protected override string FriendlyName(Filter entity)
        {
            return entity.Name;
        }

        protected override void ScrubEntity(Filter entity)
        {
            entity.Name = entity.Name.Trim();
        }

        protected override IList<string> Validate(Filter entity)
        {
            var exceptions = new List<string>();

            if (entity.Name.IsEmpty())
                exceptions.Add(Res.WmCannotBeNullOrBlank.F("Name"));

            // The duplicate check lowercases both sides, so Sales and sales collide. A match with
            // the entity's own Id is not counted, which lets an unchanged name be saved again.
            var find = entity.Name.ToLower();
            var entityWithName = ProuDatabaseManager.GetByField<Filter>(c => c.Name.ToLower() == find);
            if (entityWithName != null && entityWithName.Id != entity.Id)
                exceptions.Add("'{0}' already exists.".F(entityWithName.Name));
            
            return exceptions;
        }
    }
}
