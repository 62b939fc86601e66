/*
 * One path override: an original path, a replacement path, and the module type it belongs to.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IPathOverrideSetting
    {
        string OriginalPath { get; set; }

        string ReplacementPath { get; set; }

        PathOverrideModuleType ModuleType { get; set; }

    }
}
