/*
 * Logging settings that are saved and can be read from a local file: Level and Path as strings,
 * each with a validator that takes the candidate value as object.
 */
#region

using ProfileUnity.Public.Interfaces.Manager;
using System.ComponentModel.DataAnnotations;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface ILoggingProuSettings : IProuSettings, ISaveSettings, ILocalFileSettings
    {
        string Level { get; set; }

        string Path { get; set; }

        void ValidateLogLevel(object value);

        void ValidateLogPath(object value);
    }
}
