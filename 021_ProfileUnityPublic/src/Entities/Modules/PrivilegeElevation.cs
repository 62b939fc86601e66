using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;
using System;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Privilege Elevation module settings.
    /// </summary>
    public class PrivilegeElevation : FilteredConfigurationSetting, ISameAs<PrivilegeElevation>
    {
        /// <summary>
        ///     Gets or sets the action to take.
        /// </summary>
        /// <value>The action.</value>
        public PrivilegeElevationActionType Action { get; set; }

        /// <summary>
        ///     Gets or sets the match for application.
        /// </summary>
        /// <value>The match for the application.</value>
        public PrivilegeElevationMatchType Match { get; set; }

        /// <summary>
        ///     Gets or sets the matching method.
        /// </summary>
        /// <value>The type.</value>
        public PrivilegeElevationType Type { get; set; }

        /// <summary>
        ///     Gets or sets the match value.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(PrivilegeElevation o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // Value is compared as an exact string, so how it is matched at runtime has no bearing
            // on whether two rules are similar.
            return Action == o.Action &&
                   Match == o.Match &&
                   Type == o.Type &&
                   Value == o.Value &&
                   base.SameAs(o);
        }
    }
}
