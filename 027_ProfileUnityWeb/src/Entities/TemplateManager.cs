using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ProfileUnity.Web.Extensions;
using ProfileUnity.Web.Prou.Proxies;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Localization.Properties;


namespace ProfileUnity.Web.Entities
{
    /// <summary>
    /// TemplateManager CRUD, etc.
    /// </summary>
    public class TemplateManager : EntityManager<Template>, ITemplateManager
    {
        public TemplateManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager) : base(logManager, prouDatabaseManager)
        {
        }

        /// <summary>
        /// Gives a clone a name no existing template holds: "Base" becomes "Base - Copy", then
        /// "Base - Copy (1)", "Base - Copy (2)" and so on. The name check here is exact and
        /// case-sensitive, while Validate compares lower-cased names.
        /// </summary>
        protected override Template CloneUpdates(string userId, ref Template entity)
        {
            IList<Template> items = GetAll(userId);

            string originalText = entity.Name;
            string updatedText = "{0} - Copy{1}".F(originalText, "");
            int count = 1;

            // Scans every template on each pass, so the cost grows with the number of existing
            // copies.
            while (items.FirstOrDefault(x => x.Name == updatedText) != null)
            {
                updatedText = "{0} - Copy{1}".F(originalText, " ({0})".F(count));
                count++;
            }

            entity.Name = updatedText;

            return entity;
        }

        protected override string FriendlyName(Template entity)
        {
            return entity.Name;
        }

        protected override Template PreUpdate(Template entity)
        {
            // If it already has an Id, there's nothing to do, so return the entity right away
            if (entity.Id.IsValidObjectId())
                return entity;

            // If the entity has an ObjectId as the Configuration property, then that means we should generate a ConfigurationImportProxy JSON blob from it, return that to the Entity so the
            // Configuration property will be a JSON blob, and thus saved to this Template. We may also need to populate some ephemeral Collections in our current Configuration before
            // when it gets stripped by the Export Proxy.
            // This happens when the user wants to save a configuration as a template, so we don't need to duplicate the UI endpoint which sends a ConfigurationExportProxy in the 
            // configuration, and saves it to the database.
            // Otherwise, the Configuration is a JSON blob. 
            // This happens when we are cloning a template, and only need to deserialize it as a ConfigurationImportProxy to be sent as is. We don't want to re-instantiate a Configuration Object.
            // The ConfigurationImporter later on will do that afterwards, during the application process, if the user actually does click on Apply instead of Update.

            string configurationString;

            // An ObjectId here means "save this configuration as a template"; any other value is
            // taken to be JSON from a template being cloned.
            if (entity.Configuration.IsValidObjectId())
            {
                string configurationId = entity.Configuration;
                Configuration configuration = ProuDatabaseManager.GetById<Configuration>(configurationId);

                if (configuration == null)
                    throw new TemplateException(Res.TemplateCouldNotLocateConfiguration.F(configurationId));

                // Populate ephemeral collections in the configuration for Filters and PortabilityRulesets
                configuration.PopulateAll(ProuDatabaseManager);

                // Now generate a ConfigurationExportProxy basically - it already knows how to do that automatically based on the Configuration settings.
                ConfigurationExportProxy configurationExportProxy = new ConfigurationExportProxy(configuration);
                // The export proxy does not carry filters or portability rulesets itself, so the
                // unique ones are added here so that the template stands alone.
                configurationExportProxy.Filters.AddRange(configuration.GetUniqueFilters().Select(x => new FilterProxy(x)));
                configurationExportProxy.PortabilityRulesets.AddRange(configuration.GetUniquePortabilityRulesets().Select(x => new PortabilityRulesetProxy(x)));

                configurationString = configurationExportProxy.ToJson();
            }
            else
            {
                // Parsing and re-serialising the import proxy normalises the JSON without building
                // a Configuration object.
                ConfigurationImportProxy configurationImportProxy = entity.Configuration.ParseJson<ConfigurationImportProxy>(false);
                configurationString = configurationImportProxy.ToJson();
            }

            // Both branches must produce some JSON; an empty result stops the save.
            if (configurationString.IsEmpty())
                throw new TemplateException("Could not be found.");

            entity.Configuration = configurationString;

            return entity;
        }

        protected override void ScrubEntity(Template entity)
        {
            entity.Name = entity.Name.Trim();
        }

        protected override IList<string> Validate(Template entity)
        {
            List<string> errors = new();

            if (entity.Name.IsEmpty())
                errors.Add(Res.WmCannotBeNullOrBlank.F("Name"));

            // Make sure no one already has this name.
            string find = entity.Name.ToLower();
            // Names are unique without regard to case. A match on the entity's own Id is allowed,
            // so renaming a template to itself still passes.
            Template test = ProuDatabaseManager.GetByField<Template>(c => c.Name.ToLower() == find);

            if (test != null && test.Id != entity.Id)
                errors.Add("'{0}' already exists.".F(test.Name));

            return errors;
        }
    }
}
