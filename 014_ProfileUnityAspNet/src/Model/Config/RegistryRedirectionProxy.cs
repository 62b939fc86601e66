/*
 * Getter-only view over a registry redirection entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base. The properties forward the source and target hive and
 * key at read time.
 */
using ProfileUnity.Public.Enums;
using System;
using rr = ProfileUnity.Public.Entities.Modules.RegistryRedirection;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class RegistryRedirectionProxy : FilteredConfigurationSettingProxy
    {
        public RegistryRedirectionProxy(rr registryRedirection)
            : base(registryRedirection)
        {
            _registryRedirection = registryRedirection;
        }

        private readonly rr _registryRedirection;

        /// <summary>
        /// Source and target are each a hive plus a key string, and each is read independently.
        /// </summary>
        public RegistryHiveType SourceHive
        {
            get
            {
                return _registryRedirection.SourceHive;
            }
        }

        public String SourceKey
        {
            get
            {
                return _registryRedirection.SourceKey;
            }
        }

        public RegistryHiveType TargetHive
        {
            get
            {
                return _registryRedirection.TargetHive;
            }
        }

        public String TargetKey
        {
            get
            {
                return _registryRedirection.TargetKey;
            }
        }
    }
}
