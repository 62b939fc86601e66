/*
 * Creates the legacy script writer for a configuration, handing it the web service base URI, the
 * global variables, and the settings and managers injected at construction.
 */
using System;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Script;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Interfaces.WindowsManagement;

namespace ProfileUnity.Legacy.Script
{
    public class LegacyScriptFactory : IScriptFactory
    {
        private readonly IAdministrativeTemplateManager _administrativeTemplateManager;
        private readonly IKeyValueManager              _keyValueManager;
        private readonly IGlobalVariableProuSettings _globalVariableProuSettings;
        private readonly IWebServiceManager _webServiceManager;
        /// <summary>
        /// Not readonly because each Load call overwrites it with the newest writer.
        /// </summary>
        private ILegacyScriptWriter _legacyScriptWriter;
        private readonly IPathOverrideProuSettings    _pathOverrideProuSettings;
        private readonly IAzureCommon                 _azureCommon;


        /// <summary>
        /// Dependencies are stored without checks, so a null one only shows up when Load
        /// dereferences it.
        /// </summary>
        public LegacyScriptFactory(IWebServiceManager webServiceManager, IGlobalVariableProuSettings globalVariableProuSettings, IAdministrativeTemplateManager administrativeTemplateManager, IPathOverrideProuSettings pathOverrideProuSettings, IKeyValueManager keyValueManager, IAzureCommon azureCommon)
        {
            _webServiceManager = webServiceManager;
            _globalVariableProuSettings = globalVariableProuSettings;
            _administrativeTemplateManager = administrativeTemplateManager;
            _pathOverrideProuSettings      = pathOverrideProuSettings;
            _keyValueManager               = keyValueManager;
            _azureCommon                   = azureCommon;
        }

        /// <summary>
        /// Any entity that is not a Configuration, null included, fails the cast and throws
        /// ArgumentNullException. Each call reads BaseUri and Variables at that moment and builds a
        /// fresh writer.
        /// </summary>
        public IScriptWriter Load(ProuEntity entity)
        {
            var configuration = entity as Configuration;
            if (configuration == null)
            {
                throw new ArgumentNullException("entity");
            }

            _legacyScriptWriter = new LegacyScriptWriter(configuration, _webServiceManager.BaseUri, _globalVariableProuSettings.Variables, _pathOverrideProuSettings, _administrativeTemplateManager, _azureCommon);

            return _legacyScriptWriter;
        }
    }
}
