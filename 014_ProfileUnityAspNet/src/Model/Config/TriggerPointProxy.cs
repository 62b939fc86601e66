/*
 * Getter-only view over a trigger point entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps it. Each property returns the trigger type,
 * module, process name, timing values or INI path as stored, read at call time.
 */
using ProfileUnity.Public.Enums;
using System;
using tp = ProfileUnity.Public.Entities.Modules.TriggerPoint;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class TriggerPointProxy : FilteredConfigurationSettingProxy
    {
        public TriggerPointProxy(tp triggerPoint)
            : base(triggerPoint)
        {
            _triggerPoint = triggerPoint;
        }

        private readonly tp _triggerPoint;

        public TriggerPointType Type
        {
            get
            {
                return _triggerPoint.Type;
            }
        }

        public TriggerPointModuleType Module
        {
            get
            {
                return _triggerPoint.Module;
            }
        }

        public String ProcessName
        {
            get
            {
                return _triggerPoint.ProcessName;
            }
        }

        /// <summary>
        /// IntervalInMinutes and DelayInSeconds use different units. Both are raw Int32 values with
        /// no conversion or range check here.
        /// </summary>
        public Int32 IntervalInMinutes
        {
            get
            {
                return _triggerPoint.IntervalInMinutes;
            }
        }

        public Int32 DelayInSeconds
        {
            get
            {
                return _triggerPoint.DelayInSeconds;
            }
        }

        public String IniPath
        {
            get
            {
                return _triggerPoint.IniPath;
            }
        }
    }
}
