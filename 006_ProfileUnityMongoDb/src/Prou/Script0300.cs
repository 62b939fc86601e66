/*
 * Version 3.0 upgrade that makes two separate changes. First, it adds the Win2025 flag to every
 * filter whose operating system set exactly matches one of two known "all systems" combinations,
 * in both the Filters collection and the filters embedded in each template's JSON configuration.
 * Second, it rewrites one specific FlexApp DIA differencing path in configurations to a shorter
 * path.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using System;
using MongoDB.Driver;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script0300 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            #region Change FlexAppDia paths (%systemdrive%\\flexappdia-temp\\vhdwrites\\%username% to %systemdrive%\\FADIA-T\\VHDW\\%username%)

            // oldAll is the same set plus Win7, so filters saved before or after Win7 was dropped
            // from the full set are both treated as "every system".
            const OperatingSystemFlag all = OperatingSystemFlag.Win8 | OperatingSystemFlag.Win10 | OperatingSystemFlag.Win11 | OperatingSystemFlag.Win2008 | OperatingSystemFlag.Win2012 | OperatingSystemFlag.Win2012R2 | OperatingSystemFlag.Win2016 | OperatingSystemFlag.Win2019 | OperatingSystemFlag.Win2022;
            const OperatingSystemFlag oldAll = all | OperatingSystemFlag.Win7;
            long count;

            // Matching is by exact equality, so a filter with a hand-picked subset, such as Win10
            // only, is left alone. The lambda changes the filter in place and returns whether it
            // did. Once Win2025 is added, the value equals neither set, so running the script
            // again changes nothing.
            Func<Filter, bool> addWin2025 = filter =>
            {
                if (filter.OperatingSystems != all && filter.OperatingSystems != oldAll)
                {
                    return false;
                }

                filter.OperatingSystems |= OperatingSystemFlag.Win2025;
                return true;
            };

            // Update all filters in the database
            foreach (Filter filter in mongoDatabaseManager.InternalGetAll<Filter>(out count))
            {
                // Standalone filters are saved only when the flag was actually added.
                if (addWin2025(filter))
                {
                    mongoDatabaseManager.InternalSave(filter);
                }
            }

            // Update all configurations, templates
            foreach (Configuration c in mongoDatabaseManager.InternalGetAll<Configuration>(out count))
            {
                foreach (FlexAppDia dia in c.FlexAppDias)
                {
                    foreach (FlexAppDiasToFlexAppPackages fdiasToFap in dia.FlexAppPackages)
                    {
                        // The comparison ignores case, so stored variants of the old path in any
                        // letter case are converted.
                        if (fdiasToFap.DifferencingPath.Equals(@"%systemdrive%\flexappdia-temp\vhdwrites\%username%", StringComparison.InvariantCultureIgnoreCase))
                        {
                            fdiasToFap.DifferencingPath = @"%systemdrive%\FADIA-T\VHDW\%username%";
                            // The whole configuration is saved right after each matching package
                            // is updated.
                            mongoDatabaseManager.InternalSave(c);
                        }
                    }
                }
            }

            // Template configurations are stored as JSON text, so each one is parsed into a proxy,
            // its filters are patched, and it is serialized back.
            foreach (Template template in mongoDatabaseManager.InternalGetAll<Template>(out count))
            {
                ConfigurationImportProxy proxy = template.Configuration.ParseJson<ConfigurationImportProxy>(false);
                foreach (Filter filter in proxy.Filters)
                {
                    // The return value is ignored here because every template is re-serialized and
                    // saved whether or not a filter changed.
                    addWin2025(filter);
                }

                template.Configuration = proxy.ToJson();
                mongoDatabaseManager.InternalSave(template);
            }
            #endregion

            return Version;
        }

        public override Version Version => new Version(3, 0);
    }
}
