/*
 * Getter-only view over a privilege elevation entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps it. Each property returns the entity's type,
 * action, match kind or value at read time.
 */
using System;
using ProfileUnity.Public.Enums;
using pe = ProfileUnity.Public.Entities.Modules.PrivilegeElevation;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class PrivilegeElevationProxy : FilteredConfigurationSettingProxy
    {
        public PrivilegeElevationProxy(pe privilegeElevation)
            : base(privilegeElevation)
        {
            _privilegeElevation = privilegeElevation;
        }

        private readonly pe _privilegeElevation;

        public PrivilegeElevationType Type
        {
            get
            {
                return _privilegeElevation.Type;
            }
        }

        public PrivilegeElevationActionType Action
        {
            get
            {
                return _privilegeElevation.Action;
            }
        }

        public PrivilegeElevationMatchType Match
        {
            get
            {
                return _privilegeElevation.Match;
            }
        }

        /// <summary>
        /// Returned as the raw string. No matching against Match is done here.
        /// </summary>
        public String Value
        {
            get
            {
                return _privilegeElevation.Value;
            }
        }
    }
}
