/*
 * Describes one path replacement: an original path, its replacement and the module it applies to,
 * each marked with GlobalSetting.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class PathOverrideProxy : IPathOverrideSetting
    {
        [GlobalSetting] public string OriginalPath { get; set; }
        [GlobalSetting] public string ReplacementPath { get; set; }
        [GlobalSetting] public PathOverrideModuleType ModuleType { get; set; }
    }
}
