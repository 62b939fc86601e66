/*
 * Version 4.0 upgrade that fixes the stop order of two services in the user-defined scripts of
 * templates whose name contains "10". It finds the first script that stops each service and, when
 * the tile service still comes first, swaps their Sequence values. The template's JSON
 * configuration is then written back and saved.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using System;
using System.Linq;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script0400 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            #region Windows 10/Server 2019+ 'State Repository Service' needs to come before 'Tile data model server'
  
            long count;
            // ContainsIc filters on the template name alone, so templates for other Windows
            // versions are never parsed.
            foreach (Template template in mongoDatabaseManager.InternalGetAll<Template>(out count).Where(t => t.Name.ContainsIc("10")))
            {
                ConfigurationImportProxy proxy = template.Configuration.ParseJson<ConfigurationImportProxy>(false);
                // StartsWith matches the exact command prefix, including quotes and casing, so
                // scripts that write the command differently are not found and the template is
                // skipped.
                UserDefinedScript stateRepositoryService = proxy.UserDefinedScripts.FirstOrDefault(u => u.File.StartsWith("net.exe stop \"State Repository Service\""));
                UserDefinedScript tileDataModelServer = proxy.UserDefinedScripts.FirstOrDefault(u => u.File.StartsWith("net.exe stop \"Tile data model server\""));

                // Swapping the sequence numbers is done only when Tile data model server still
                // runs first, which puts State Repository Service before it. Running this again after
                // the swap finds nothing to change.
                if (stateRepositoryService != null && tileDataModelServer != null && stateRepositoryService.Sequence > tileDataModelServer.Sequence)
                {
                    // A swap, not a renumbering, so the other scripts keep their positions. For
                    // example, State Repository at 5 and Tile at 3 become State Repository at 3
                    // and Tile at 5.
                    int higherSequence = stateRepositoryService.Sequence;
                    stateRepositoryService.Sequence = tileDataModelServer.Sequence;
                    tileDataModelServer.Sequence = higherSequence;
                    // The template is re-serialized and saved only when a swap happened.
                    template.Configuration = proxy.ToJson();
                    mongoDatabaseManager.InternalSave(template);
                }
            }


            #endregion
            return Version;
        }

        public override Version Version => new Version(4, 0);
    }
}
