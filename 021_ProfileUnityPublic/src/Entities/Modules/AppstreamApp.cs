/*
 * Holds an application shortcut definition (target, arguments, start folder, name, and icon with
 * index), with a field-by-field comparison.
 */
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class AppstreamApp : FilteredConfigurationSetting, ISameAs<AppstreamApp>
    {
        public string Arguments { get; set; }
        public string Icon { get; set; }
        public int IconIndex { get; set; }
        public string Name { get; set; }
        public string StartIn { get; set; }
        public string Target { get; set; }
       
        /// <summary>
        /// IconIndex compares as an int, so the same icon file at index 0 and at index 1 gives
        /// different entries. All other fields use ordinal string equality before the base checks.
        /// </summary>
        public bool SameAs(AppstreamApp o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return Arguments == o.Arguments && Icon == o.Icon && IconIndex == o.IconIndex && Name == o.Name &&
                   StartIn == o.StartIn && Target == o.Target && base.SameAs(o);
        }
    }
}
