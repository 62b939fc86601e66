/*
 * Getter-only view over a registry module entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps it. Each property returns the action, hive,
 * key, data type, value name or data as stored, read at call time.
 */
using ProfileUnity.Public.Enums;
using System;
using r = ProfileUnity.Public.Entities.Modules.Registry;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class RegistryProxy : FilteredConfigurationSettingProxy
    {
        public RegistryProxy(r registry)
            : base(registry)
        {
            _registry = registry;
        }

        private readonly r _registry;

        public RegistryActionType Action
        {
            get
            {
                return _registry.Action;
            }
        }

        public Boolean ProcessActionPostLogin
        {
            get
            {
                return _registry.ProcessActionPostLogin;
            }
        }

        public RegistryHiveType Hive
        {
            get
            {
                return _registry.Hive;
            }
        }

        public String Key
        {
            get
            {
                return _registry.Key;
            }
        }

        public RegistryDataType DataType
        {
            get
            {
                return _registry.DataType;
            }
        }

        /// <summary>
        /// Value and Data are separate strings returned as stored. Data is not parsed or converted
        /// according to DataType here.
        /// </summary>
        public String Value
        {
            get
            {
                return _registry.Value;
            }
        }

        public String Data
        {
            get
            {
                return _registry.Data;
            }
        }
    }
}
