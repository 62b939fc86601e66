/*
 * Defines the contract for administrative templates. It imports an ADMX and ADML file pair
 * together with a GPO id into a server-side model. It also converts templates between the plain,
 * client-side and server-side models, and turns a list of templates into registry entries.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Manager
{
    public interface IAdministrativeTemplateManager
    {
        AdministrativeTemplateServerSide Import(string admxFile, string admlFile, string gpoId);
        AdministrativeTemplateClientSide ToClientSideModel(AdministrativeTemplate administrativeTemplate);
        AdministrativeTemplateClientSide ToClientSideModel(AdministrativeTemplateServerSide administrativeTemplate);
        List<AdministrativeTemplateRegistry> ToRegistryEntries(List<AdministrativeTemplate> administrativeTemplates);
        AdministrativeTemplateServerSide ToServerSideModel(AdministrativeTemplate administrativeTemplate);
    }
}
