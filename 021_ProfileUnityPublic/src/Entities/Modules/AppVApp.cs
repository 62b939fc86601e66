/*
 * Holds one App-V application entry (package path, cache override, action and two configuration
 * files) and compares two entries value by value through a SameAs chain that also covers the
 * filter and the shared fields.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class AppVApp : FilteredConfigurationSetting, ISameAs<AppVApp>
    {
        public string Path { get; set; }
        public string LocalCacheOverridePath { get; set; }
        public AppVActionType Action { get; set; }
        public string DeploymentConfigurationFile { get; set; }
        public string UserConfigurationFile { get; set; }

        /// <summary>
        /// A null argument gives false and the same instance gives true. Otherwise the five own
        /// properties are compared with ordinal string equality and enum equality, and base.SameAs
        /// then adds the filter and shared field checks.
        /// </summary>
        public bool SameAs(AppVApp o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return Path == o.Path &&
                   LocalCacheOverridePath == o.LocalCacheOverridePath &&
                   Action == o.Action &&
                   DeploymentConfigurationFile == o.DeploymentConfigurationFile &&
                   UserConfigurationFile == o.UserConfigurationFile &&
                   base.SameAs(o);
        }
    }
}
