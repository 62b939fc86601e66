/*
 * Exposes an AdministrativeTemplate entity as read-only properties and also passes it to
 * FilteredConfigurationSettingProxy. Every read goes to the wrapped entity with null propagation,
 * so a null template gives null for each property instead of throwing. The two list properties
 * wrap each entity item in its own proxy on every read.
 */
using ProfileUnity.Public.Entities.Modules;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class AdministrativeTemplateProxy : FilteredConfigurationSettingProxy
    {
        private readonly AdministrativeTemplate _administrativeTemplate;

        public AdministrativeTemplateProxy(AdministrativeTemplate administrativeTemplate) : base(administrativeTemplate)
        {
            _administrativeTemplate = administrativeTemplate;
        }
       
        public string AdmlFile => _administrativeTemplate?.AdmlFile;
        public string AdmlFileContent => _administrativeTemplate?.AdmlFileContent;
        public string AdmxFile => _administrativeTemplate?.AdmxFile;
        public string AdmxFileContent => _administrativeTemplate?.AdmxFileContent;
        public string GpoDisplayName => _administrativeTemplate?.GpoDisplayName;
        public string GpoId => _administrativeTemplate?.GpoId;
        /// <summary>
        /// Builds a fresh list of new proxies each time it is read, so two reads return different
        /// instances and edits to the returned list are not kept; null when the template or its
        /// list is null.
        /// </summary>
        public List<SettingControlStateProxy> SettingControlStates => _administrativeTemplate?.SettingControlStates?.Select(
            x => new SettingControlStateProxy(x)).ToList();
        public List<TemplateSettingStateProxy> TemplateSettingStates => _administrativeTemplate?.TemplateSettingStates?.Select(
            x => new TemplateSettingStateProxy(x)).ToList();
    }

    /// <summary>
    /// Null-safe view of one TemplateSettingState; Id and State read null when the wrapped state is
    /// null.
    /// </summary>
    internal class TemplateSettingStateProxy
    {
        private readonly ProfileUnity.Public.Entities.Modules.TemplateSettingState _templateSettingState;

        public TemplateSettingStateProxy(ProfileUnity.Public.Entities.Modules.TemplateSettingState templateSettingState)
        {
            _templateSettingState = templateSettingState;
        }

        public string Id => _templateSettingState?.Id;
        public bool? State => _templateSettingState?.State;
    }
}
