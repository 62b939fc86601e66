/*
 * Read-only view of a TimeSync setting that exposes its Server value from the wrapped entity.
 */
using ProfileUnity.Public.Entities.Modules;
namespace ProfileUnity.Web.Prou.Proxies
{
    internal class TimeSyncProxy : FilteredConfigurationSettingProxy
    {
        private readonly TimeSync _timeSync;

        public TimeSyncProxy(TimeSync timeSync) : base(timeSync)
        {
            _timeSync = timeSync;
        }

        public string Server
        {
            get { return _timeSync.Server; }
        }
    }
}
