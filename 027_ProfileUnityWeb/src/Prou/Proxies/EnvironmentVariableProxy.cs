/*
 * Wraps an environment variable setting and passes its type, name and value through as read-only
 * properties. The same entity also goes to the filtered base, which supplies the Filter property.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class EnvironmentVariableProxy : FilteredConfigurationSettingProxy
    {
        private readonly EnvironmentVariable _environmentVariable;

        public EnvironmentVariableProxy(EnvironmentVariable environmentVariable)
            : base(environmentVariable)
        {
            _environmentVariable = environmentVariable;
        }

        public EnvironmentVariableType VariableType => _environmentVariable.VariableType;

        public string Variable => _environmentVariable.Variable;

        public string Value => _environmentVariable.Value;
    }
}
