/*
 * Read-only view of a registry setting: action, post-login flag, hive, key, data type, value and
 * data, each read from the wrapped entity on access. Filter support comes from the base.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class RegistryProxy : FilteredConfigurationSettingProxy
    {
        private readonly Registry _registry;

        public RegistryProxy(Registry registry) : base(registry)
        {
            _registry = registry;
        }

        public RegistryActionType Action => _registry.Action;

        public bool ProcessActionPostLogin => _registry.ProcessActionPostLogin;

        public RegistryHiveType Hive => _registry.Hive;

        public string Key => _registry.Key;

        public RegistryDataType DataType => _registry.DataType;

        public string Value => _registry.Value;

        public string Data => _registry.Data;
    }
}
