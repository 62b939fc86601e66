/*
 * Saveable audit settings: an enable flag and a day count typed uint, so the count cannot be
 * negative.
 */
#region

using ProfileUnity.Public.Interfaces.Manager;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IAuditProuSettings : IProuSettings, ISaveSettings
    {
        bool Enable { get; set; }
        uint DaysToKeep { get; set; }

    }
}
