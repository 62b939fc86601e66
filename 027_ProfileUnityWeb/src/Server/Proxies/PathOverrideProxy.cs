/*
 * One path override rule that maps an original path to a replacement path for one module type,
 * exposed as an IPathOverrideSetting with all three fields marked GlobalSettingAttribute.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Web.Server.Proxies
{
    public class PathOverrideProxy : IPathOverrideSetting
    {
        [GlobalSettingAttribute]
        public string OriginalPath { get; set; }
        [GlobalSettingAttribute]
        public string ReplacementPath { get; set; }
        [GlobalSettingAttribute]
        public PathOverrideModuleType ModuleType { get; set; }
    }
}
