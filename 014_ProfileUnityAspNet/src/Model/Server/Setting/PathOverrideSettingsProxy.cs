/*
 * Wraps the list of path overrides in one settings section.
 */
using System.Collections.Generic;

namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class PathOverrideSettingsProxy
    {
        public List<PathOverrideProxy> OverrideSettings { get; set; }
    }
}
