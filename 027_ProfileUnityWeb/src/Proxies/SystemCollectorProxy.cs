/*
 * Presents one collected system snapshot for display. Id, Disabled and dates are inherited from
 * EntityProxy. The collector's machine, user and hardware text fields and its four item lists are
 * passed straight through from the wrapped SystemCollector.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Entities.Collectors;

namespace ProfileUnity.Web.Proxies
{
    class SystemCollectorProxy : EntityProxy
    {
        private readonly SystemCollector _sc;

        public SystemCollectorProxy(SystemCollector sc) : base(sc)
        {
            _sc = sc;
        }

        /// <summary>
        /// H gives an unpadded 24-hour hour, so nine in the morning renders as 9:05:00. Z is
        /// emitted as a literal letter, and no time zone conversion is done here.
        /// </summary>
        public string Timestamp => _sc.Timestamp.ToString("yyyy-MM-dd H:mm:ssZ");

        public string ComputerName => _sc.ComputerName;

        public string Domain => _sc.Domain;

        public string Username => _sc.Username;

        public string Processor => _sc.Processor;

        public string Memory => _sc.Memory;

        public string Resolution => _sc.Resolution;

        public string MacAddress => _sc.MacAddress;

        public string IpAddress => _sc.IpAddress;

        public string OperatingSystem => _sc.OperatingSystem;

        public string IeVersion => _sc.IeVersion;

        public string ServicePack => _sc.ServicePack;

        public IList<ApplicationCollector> Applications => _sc.Applications;

        public IList<ThinAppCollector> ThinApps => _sc.ThinApps;

        public IList<FlexAppUiaCollector> FlexApps => _sc.FlexApps;

        public IList<RedirectionCollector> Redirections => _sc.Redirections;
    }
}
