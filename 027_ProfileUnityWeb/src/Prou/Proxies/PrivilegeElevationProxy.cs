/*
 * Exposes the Type, Action, Match and Value of a PrivilegeElevation module entity as read-through
 * properties. The entity is passed to FilteredConfigurationSettingProxy, and a typed reference is
 * kept for the getters.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class PrivilegeElevationProxy : FilteredConfigurationSettingProxy
    {
        private readonly PrivilegeElevation _privilegeElevation;
        public PrivilegeElevationProxy(PrivilegeElevation privilegeElevation) : base(privilegeElevation)
        {
            _privilegeElevation = privilegeElevation;
        }

        public PrivilegeElevationType Type
        {
            get { return _privilegeElevation.Type; }
        }

        public PrivilegeElevationActionType Action
        {
            get { return _privilegeElevation.Action; }
        }

        public PrivilegeElevationMatchType Match
        {
            get { return _privilegeElevation.Match; }
        }

        /// <summary>
        /// Returned exactly as stored; nothing in this proxy evaluates it against Match.
        /// </summary>
        public string Value
        {
            get { return _privilegeElevation.Value; }
        }
    }
}
