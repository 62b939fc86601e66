/*
 * Getter-only view over a time sync entity. It passes the entity to the
 * FilteredConfigurationSettingProxy base and forwards only its Server string.
 */
using System;
using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class TimeSyncProxy : FilteredConfigurationSettingProxy
    {
        public TimeSyncProxy(TimeSync timeSync)
            : base(timeSync)
        {
            _timeSync = timeSync;
        }

        private readonly TimeSync _timeSync;

        public String Server
        {
            get
            {
                return _timeSync.Server;
            }
        }
    }
}
