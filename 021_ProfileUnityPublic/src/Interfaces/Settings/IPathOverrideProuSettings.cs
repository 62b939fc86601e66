/*
 * Fixes the path-override settings list type to IList of IPathOverrideSetting; adds nothing.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IPathOverrideProuSettings : IPathOverrideSettingsList<IList<IPathOverrideSetting>>
    {
    }
}
