/*
 * Adds its own Level and Path strings, plus two validators that take the candidate value as
 * object, to the database settings. ILocalFileSettings and ISaveSettings are listed again even
 * though IDatabaseProuSettings already brings them in.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Manager;
using System.ComponentModel.DataAnnotations;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IBackupScheduleProuSettings : IProuSettings
        , ILocalFileSettings
        , IDatabaseProuSettings
        , ISaveSettings
    {
        string Level { get; set; }

        string Path { get; set; }

        void ValidateLogLevel(object value);

        void ValidateLogPath(object value);
    }
}
