using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;
using System;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for TriggerPoint settings.
    /// </summary>
    public class TriggerPoint : FilteredConfigurationSetting, ISameAs<TriggerPoint>
    {
        /// <summary>
        ///     Gets or sets the time to delay from initialize.
        /// </summary>
        /// <value>The delay in seconds.</value>
        public int DelayInSeconds { get; set; }

        /// <summary>
        ///     Gets or sets the ini path.
        /// </summary>
        /// <value>The ini path.</value>
        public string IniPath { get; set; }

        /// <summary>
        ///     Gets or sets the time to delay between initializations.
        /// </summary>
        /// <value>The interval in minutes.</value>
        public int IntervalInMinutes { get; set; }

        /// <summary>
        ///     Gets or sets the type of module to relaunch.
        /// </summary>
        /// <value>The module.</value>
        public TriggerPointModuleType Module { get; set; }

        /// <summary>
        ///     Gets or sets the name of process to use as a trigger point.
        /// </summary>
        /// <value>The name of the process.</value>
        public string ProcessName { get; set; }

        /// <summary>
        ///     Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public TriggerPointType Type { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(TriggerPoint o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object) this == o) return true;
            // Delay and interval are compared even when the trigger type does not use them.
            return DelayInSeconds == o.DelayInSeconds &&
                   IniPath == o.IniPath &&
                   IntervalInMinutes == o.IntervalInMinutes &&
                   Module == o.Module &&
                   ProcessName == o.ProcessName &&
                   Type == o.Type &&
                   base.SameAs(o);
        }
    }
}
