using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using Environment = System.Environment;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Model-friendly version of configuration settings used on the import modal.
    /// Not easy to bind using the existing ConfigurationProxy since they contain the basic objects and we need iteration information.
    /// </summary>
    internal class ConfigurationImportProxy : Configuration
    {
        /// <summary>
        /// Names match the export proxy's members so an exported file can bind back into this type
        /// on import.
        /// </summary>
        public List<ProfileUnity.Public.Entities.Filter> Filters { get; set; }
        public List<PortabilityRuleset> PortabilityRulesets { get; set; }
        /// <summary>
        /// Holds whatever timestamp the file carried; it is not set from the current clock here.
        /// </summary>
        public DateTime Exported { get; set; }
        public string ProfileUnityVersion { get; set; }
    }
}
