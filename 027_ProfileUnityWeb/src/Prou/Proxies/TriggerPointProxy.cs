/*
 * Exposes a TriggerPoint module entity's Type, Module, ProcessName, timing values and IniPath as
 * read-through properties. The entity is passed to FilteredConfigurationSettingProxy, and a typed
 * reference is kept for the getters.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class TriggerPointProxy : FilteredConfigurationSettingProxy
    {
        private readonly TriggerPoint _triggerPoint;
        public TriggerPointProxy(TriggerPoint triggerPoint) : base(triggerPoint)
        {
            _triggerPoint = triggerPoint;
        }

        public TriggerPointType Type
        {
            get { return _triggerPoint.Type; }
        }

        public TriggerPointModuleType Module
        {
            get { return _triggerPoint.Module; }
        }

        public string ProcessName
        {
            get { return _triggerPoint.ProcessName; }
        }

        /// <summary>
        /// IntervalInMinutes and DelayInSeconds are returned as stored ints, with no unit
        /// conversion or range check.
        /// </summary>
        public int IntervalInMinutes
        {
            get { return _triggerPoint.IntervalInMinutes; }
        }

        public int DelayInSeconds
        {
            get { return _triggerPoint.DelayInSeconds; }
        }

        public string IniPath
        {
            get { return _triggerPoint.IniPath; }
        }

    }
}
