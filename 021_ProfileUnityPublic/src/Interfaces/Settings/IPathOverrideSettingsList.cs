/*
 * Saveable settings holding a list of path overrides; the type parameter, constrained to
 * IList<IPathOverrideSetting>, lets an implementation choose the concrete list type.
 */
using ProfileUnity.Public.Interfaces.Manager;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IPathOverrideSettingsList<TPathOverrideSetting> : IProuSettings
        , ISaveSettings
        where TPathOverrideSetting : IList<IPathOverrideSetting>
    {
        TPathOverrideSetting OverrideSettings { get; set; }
    }
}
