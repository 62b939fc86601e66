/*
 * Read-only carrier for a domain controller's domain, address, name, OS version and current time,
 * satisfying IDomainController; every value is fixed by the constructor and cannot be changed
 * afterwards.
 */
using System;

namespace ProfileUnity.AspNet.Model.ActiveDirectory {
    public class DomainControllerProxy: ProfileUnity.Public.Interfaces.Directory.IDomainController {
        public DomainControllerProxy(DateTime currentDateTime, string domain, string ipAddress, string name, string osVersion) {
            OsVersion = osVersion;
            Name = name;
            IpAddress = ipAddress;
            Domain = domain;
            CurrentDateTime = currentDateTime;
        }

        public string Domain { get; private set; }

        public string IpAddress { get; private set; }

        public DateTime CurrentDateTime { get; private set; }

        public string Name { get; private set; }

        public string OsVersion { get; private set; }
    }
}
