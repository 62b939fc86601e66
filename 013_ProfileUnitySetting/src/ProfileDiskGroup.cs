/*
 * A group identified by display name and SID, kept as a plain pair of global settings and used as
 * an item of ProfileDiskGroupSettings.Assignments.
 */
using System;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Setting.Properties;
using ProfileUnity.Public.Extensions;
using EventArgs = ProfileUnity.Public.EventArgs;

using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.ProfileDisk;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Setting
{
    public class ProfileDiskGroup : IProfileDiskGroup
    {

        [GlobalSetting]
        public string Name { get; set; }

        [GlobalSetting]
        public string Sid { get; set; }

    }
}
