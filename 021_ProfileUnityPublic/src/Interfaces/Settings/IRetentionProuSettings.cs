/*
 * Saveable retention settings with a single int count of configuration revisions to keep.
 */
#region
using ProfileUnity.Public.Interfaces.Manager;
using System.ComponentModel.DataAnnotations;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IRetentionProuSettings : IProuSettings, ISaveSettings
    {
        int ConfigurationRevisionsToKeep { get; set; }
    }
}
