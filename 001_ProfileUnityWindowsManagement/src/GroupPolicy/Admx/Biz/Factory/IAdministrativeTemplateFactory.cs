using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Factory
{
    /// <summary>
    /// Builds the template of an ADMX/ADML pair; Build returns null when either file is missing.
    /// </summary>
    public interface IAdministrativeTemplateFactory
    {
        AdministrativeTemplateServerSide Build(string admxFile, string admlFile);
        AdministrativeTemplateServerSide Build(PolicyDefinitions policyDefinitions, PolicyDefinitionResources policyDefinitionResources);
    }
}
