/*
 * Holds an MSIX application entry: a package path, a local cache override and an action.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class MsixApp : FilteredConfigurationSetting, ISameAs<MsixApp>
    {
        public string Path { get; set; }
        public string LocalCacheOverridePath { get; set; }
        public MsixActionType Action { get; set; }

        /// <summary>
        /// Two entries match when path, cache override and action are equal and the filter and
        /// shared fields agree. A null argument gives false.
        /// </summary>
        public bool SameAs(MsixApp o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return Path == o.Path && 
                   LocalCacheOverridePath == o.LocalCacheOverridePath && 
                   Action == o.Action && 
                   base.SameAs(o);
        }
    }
}
