/*
 * Wraps an application restriction setting so views can bind to it. The same setting goes to the
 * base filtered proxy, and this class keeps a reference for the restriction values. Those values
 * are read live from the setting on each access.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Model-friendly version of configuration setting <see cref="ApplicationRestriction"/>
    /// </summary>
    internal class ApplicationRestrictionProxy : FilteredConfigurationSettingProxy
    {
        private readonly ApplicationRestriction _applicationRestriction;

        /// <summary>
        /// Constructor
        /// </summary>
        public ApplicationRestrictionProxy(ApplicationRestriction applicationRestriction) : base(applicationRestriction)
        {
            _applicationRestriction = applicationRestriction;
        }

        /// <summary>
        /// Action and Match come straight from the setting. The proxy adds no validation, so Value
        /// and the other strings are returned as stored, null included.
        /// </summary>
        public PrivilegeElevationActionType Action => _applicationRestriction.Action;
        public PrivilegeElevationMatchType Match => _applicationRestriction.Match;
        public string Value => _applicationRestriction.Value;
        public bool HideApplication => _applicationRestriction.HideApplication;
        public string ProgramsAndFeaturesName => _applicationRestriction.ProgramsAndFeaturesName;
    }
}
