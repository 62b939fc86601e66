/*
 * Models a rule that applies an elevation action to applications picked by a match type and value.
 * The rule also carries a hide flag and a Programs and Features name, and SameAs compares two
 * rules by value.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class ApplicationRestriction : FilteredConfigurationSetting, ISameAs<ApplicationRestriction>
    {
        public PrivilegeElevationActionType Action { get; set; }
        public PrivilegeElevationMatchType Match { get; set; }
        public string Value { get; set; }
        public bool HideApplication { get; set; }
        public string ProgramsAndFeaturesName { get; set; }
        /// <summary>
        /// The five own fields are compared first. Because &amp;&amp; short-circuits, base.SameAs
        /// runs only when all of them match.
        /// </summary>
        public bool SameAs(ApplicationRestriction o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return Action == o.Action && 
                   Match == o.Match && 
                   Value == o.Value && 
                   HideApplication == o.HideApplication &&
                   ProgramsAndFeaturesName == o.ProgramsAndFeaturesName &&
                   base.SameAs(o);
        }
    }
}
