/*
 * One path override entry: a source path, the path that replaces it and the module type it applies
 * to, each marked as a global setting.
 */
using System;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Setting.Properties;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using EventArgs = ProfileUnity.Public.EventArgs;


using ProfileUnity.Public.Enums;

namespace ProfileUnity.Setting
{
    public class PathOverrideSetting : IPathOverrideSetting
    {
        [GlobalSetting]
        public string OriginalPath { get; set; }

        [GlobalSetting]
        public string ReplacementPath { get; set; }

        [GlobalSetting]
        public PathOverrideModuleType ModuleType { get; set; }

    }
}
