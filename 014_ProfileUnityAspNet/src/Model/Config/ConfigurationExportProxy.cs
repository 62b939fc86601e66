using ProfileUnity.AspNet.Model.Filter;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using Environment = System.Environment;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Model-friendly version of configuration settings used on the export modal.
    /// Not easy to bind using the existing ConfigurationProxy.
    /// </summary>
    internal class ConfigurationExportProxy : ConfigurationProxy, IExportable
    {
        /// <summary>
        /// Both lists start empty and the constructor fills neither, so callers must add the
        /// filters and rulesets to export; otherwise the export carries none.
        /// </summary>
        private readonly List<FilterProxy> _filterProxies = new List<FilterProxy>();
        private readonly List<PortabilityRulesetProxy> _portabilityRulesetProxies = new List<PortabilityRulesetProxy>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfigurationExportProxy(Configuration configuration) : base(configuration)
        {
            //NOTE: All other properties are taken care of by the normal processing in the tile proxies and drilldown overlays
        }

        /// <summary>
        /// Returns the live list, so additions made by callers land in the exported data.
        /// </summary>
        public List<FilterProxy> Filters => _filterProxies;

        /// <summary>
        /// Collection of portability ruleset proxies that we'll export.
        /// </summary>
        public List<PortabilityRulesetProxy> PortabilityRulesets => _portabilityRulesetProxies;

        /// <summary>
        /// Timestamp of when the configuration was exported.
        /// </summary>
        public DateTime Exported => DateTime.Now;

        /// <summary>
        /// The version of ProfileUnity that was used to export the configuration.
        /// </summary>
        public string ProfileUnityVersion => EnvironmentUtility.ProductVersion;
    }
}
