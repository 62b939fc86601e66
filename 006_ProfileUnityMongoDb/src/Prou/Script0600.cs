/*
 * Version 6.0 upgrade that rewrites drive mapping letters stored as numeric strings into enum
 * member names followed by a colon. Mappings that already hold a letter are left as they are.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using System;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script0600 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            #region Change drive mapping letters to support NAS paths with unicode mapped letters
            long count;
            foreach (Configuration configuration in mongoDatabaseManager.InternalGetAll<Configuration>(out count))
            {
                foreach (ProfileUnity.Public.Entities.Modules.DriveMapping driveMapping in configuration.DriveMappings)
                {
                    int driveNum; // Drive letters saved as ints need to be converted
                    // Values that are not numbers, such as letters that are already converted,
                    // fail TryParse and are skipped, so running this script again changes nothing.
                    if (int.TryParse(driveMapping.DriveLetter, out driveNum))
                    {
                        // The number is cast to DriveLetterType and its name is used. If no member
                        // is defined for that number, Enum.ToString yields the digits themselves,
                        // so "99" would become "99:".
                        driveMapping.DriveLetter = ((DriveLetterType)driveNum).ToString() + ":";
                        // The whole configuration is saved after each converted mapping, not once
                        // per configuration.
                        mongoDatabaseManager.InternalSave(configuration);
                    }
                }
            }
            #endregion

            return Version;
        }

        public override Version Version => new Version(6, 0);
    }
}
