/*
 * Manages Template entities on top of the generic EntityManager by supplying the hooks it calls
 * for cloning, pre-update processing, trimming and validation. For a template whose Id is not yet
 * a valid object id, PreUpdate replaces the Configuration string with JSON. That JSON is either an
 * export of a stored configuration loaded by id, with its unique filters and portability rulesets,
 * or the supplied import JSON parsed and re-serialised. Validate reports an empty name, and any
 * other template whose name matches case-insensitively.
 */
using ProfileUnity.AspNet.Extensions;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.AspNet.Model.Config;
using ProfileUnity.AspNet.Model.Filter;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Driver;
using ProfileUnity.Localization.Properties;

namespace ProfileUnity.AspNet.Manager
{
    public class TemplateManager : EntityManager<Template>, ITemplateManager
    {
        public TemplateManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager) :
            base(logManager, prouDatabaseManager) { }

        /// <summary>
        /// Finds the first copy name not used by any template visible to userId, comparing exactly
        /// and case-sensitively; e.g. for "Base" with "Base - Copy" and "Base - Copy (1)" taken, it
        /// tries those two and settles on "Base - Copy (2)". The entity is renamed in place and
        /// returned.
        /// </summary>
        protected override Template CloneUpdates(string userId, ref Template entity)
        {
            // Establish names for setting 
            var all = GetAll(userId);
            var name = entity.Name;
            var title = "{0} - Copy{1}".F(name, "");
            var iteration = 1;

            while (all.FirstOrDefault(x => x.Name == title) != null)
            {
                // iteration starts at 1, so the first numbered suffix is " (1)".
                title = "{0} - Copy{1}".F(name, " ({0})".F(iteration));
                iteration++;
            }
            entity.Name = title;
            return entity;
        }

        protected override string FriendlyName(Template entity) => entity.Name;

        /// <summary>
        /// Only new entities (Id not a valid object id) get their Configuration rewritten; existing
        /// ones keep whatever string they carry.
        /// </summary>
        protected override Template PreUpdate(Template entity)
        {
            // If it's an existing entity, return early and do nothing
            if (entity.Id.IsValidObjectId())
                return entity;

            string configJson;

            // Configuration holds either the object id of a stored configuration or an import JSON
            // payload, and the id check picks which path runs.
            if (entity.Configuration.IsValidObjectId())
            {
                // Load config from Id 
                var id = entity.Configuration;
                var config = ProuDatabaseManager.GetById<Public.Entities.Configuration>(id);
                // A well-formed id with no matching configuration fails the update instead of
                // saving an empty template.
                if (config == null)
                    throw new TemplateException(Res.TemplateCouldNotLocateConfiguration.F(id));
                // The configuration is populated from the database before it is wrapped, so the
                // export proxy and the unique filter and ruleset lookups see loaded data.
                config.PopulateAll(ProuDatabaseManager);

                var exportProxy = new ConfigurationExportProxy(config);
                exportProxy.Filters.AddRange(config.GetUniqueFilters().Select(x => new FilterProxy(x)));
                exportProxy.PortabilityRulesets.AddRange(config.GetUniquePortabilityRulesets().Select(x => new PortabilityRulesetProxy(x)));
                configJson = exportProxy.ToJson();
            }
            else
            {
                // Parsing and re-serialising stores the JSON in the import proxy's shape rather
                // than the raw text that was supplied.
                var configProxy = entity.Configuration.ParseJson<ConfigurationImportProxy>();
                configJson = configProxy.ToJson();
            }

            // Either branch yielding empty JSON aborts the update with a TemplateException.
            if (configJson.IsEmpty())
                throw new TemplateException("Could not be found.");
            entity.Configuration = configJson;

            return entity;
        }

        protected override void ScrubEntity(Template entity) => entity.Name = entity.Name.Trim();

        /// <summary>
        /// Returns error messages, where an empty list means the entity is valid.
        /// </summary>
        protected override System.Collections.Generic.IList<string> Validate(Template entity)
        {
            var list = new System.Collections.Generic.List<string>();
            if (entity.Name.IsEmpty())
                list.Add(Res.WmCannotBeNullOrBlank.F("Name"));

            // Uniqueness
            var name = entity.Name.ToLower();
            // The name is regex-escaped and anchored with ^ and $, with the "i" option, so "Base"
            // clashes with "base" but not with "Base2".
            var nameFilter = Builders<Template>.Filter
                .Regex(c => c.Name, new MongoDB.Bson.BsonRegularExpression($"^{Regex.Escape(name)}$", "i"));

            // Find the template 
            var existing = ProuDatabaseManager.GetByField(nameFilter);
            // A match with the same Id is this entity being re-saved, not a duplicate.
            if (existing != null && existing.Id != entity.Id)
                list.Add("'{0}' already exists.".F(existing.Name));
            return list;
        }
    }
}
