/*
 * Saveable settings holding a string-to-string dictionary of variables; the setter can replace the
 * whole dictionary.
 */
#region

using ProfileUnity.Public.Interfaces.Manager;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IGlobalVariableProuSettings : IProuSettings, ISaveSettings
    {

        System.Collections.Generic.Dictionary<string, string> Variables { get; set; }
    }
}
