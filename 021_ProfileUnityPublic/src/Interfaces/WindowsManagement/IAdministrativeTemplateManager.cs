/*
 * Imports an administrative template from an ADMX file, its ADML language file and a GPO id, and
 * converts templates between server-side, client-side and registry-entry models.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.Public.Interfaces.WindowsManagement
{
    public interface IAdministrativeTemplateManager
    {
        AdministrativeTemplateServerSide Import(string admxFile, string admlFile, string gpoId);
        AdministrativeTemplateClientSide ToClientSideModel(AdministrativeTemplate administrativeTemplate);
        AdministrativeTemplateClientSide ToClientSideModel(AdministrativeTemplateServerSide administrativeTemplate);
        /// <summary>
        /// Converts a whole list at once, unlike the single-template conversions.
        /// </summary>
        List<AdministrativeTemplateRegistry> ToRegistryEntries(List<AdministrativeTemplate> administrativeTemplates);
        AdministrativeTemplateServerSide ToServerSideModel(AdministrativeTemplate administrativeTemplate);
    }
}
