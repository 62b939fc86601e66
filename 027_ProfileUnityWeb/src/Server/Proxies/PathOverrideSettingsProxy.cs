/*
 * Wraps the full list of path override rules as one settings section.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Web.Server.Proxies
{
    public class PathOverrideSettingsProxy
    {
        public List<PathOverrideProxy> OverrideSettings { get; set; }
    }
}
