using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;
using System;

// Ignore Spelling: Redirector

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the PATH - environment variable setting.
    /// </summary>
    public class Path : FilteredConfigurationSetting, ISameAs<Path>
    {
        /// <summary>
        ///     Gets or sets the action to take.
        /// </summary>
        /// <value>The action.</value>
        public PathActionType Action { get; set; }

        /// <summary>
        ///     Gets or sets the full path value to add, remove, replace or set.
        /// </summary>
        /// <value>The full path.</value>
        public string FullPath { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(Path o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // FullPath is compared case sensitively, so two entries that name the same folder in
            // different case are not similar.
            return Action == o.Action && FullPath == o.FullPath && base.SameAs(o);
        }
    }
}
