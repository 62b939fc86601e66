/*
 * Holds a FlexApp One package setting: the package path, an action, click-to-layer and debug
 * flags, a cache path override and extra command-line options.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class FlexAppOne : FilteredConfigurationSetting, ISameAs<FlexAppOne>
    {
        public string Path { get; set; }
        public FlexAppOneActionType Action { get; set; }
        public bool ClickToLayer { get; set; }
        public bool Debug { get; set; }
        public string LocalCachePathOverride { get; set; }
        public string OtherCommandLineOptions { get; set; }

        /// <summary>
        /// Compares the six own fields, stopping at the first mismatch, and then requires the
        /// filter and shared fields to match as well. A null argument gives false.
        /// </summary>
        public bool SameAs(FlexAppOne o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return Path == o.Path && 
                   Action == o.Action && 
                   ClickToLayer == o.ClickToLayer &&
                   Debug == o.Debug &&
                   LocalCachePathOverride == o.LocalCachePathOverride &&
                   OtherCommandLineOptions == o.OtherCommandLineOptions &&
                   base.SameAs(o);
        }
    }
}
