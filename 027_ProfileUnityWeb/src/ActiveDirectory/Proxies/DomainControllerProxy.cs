/*
 * Holds a domain controller's domain, address, name, OS version and a DateTime behind the
 * IDomainController interface, with values fixed once it is constructed.
 */
using System;
using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Web.ActiveDirectory.Proxies
{
	public class DomainControllerProxy : IDomainController
	{
		/// <summary>
		/// Stores each argument unchanged, with no null or format checks; the private setters mean
		/// nothing outside the class can change the values afterwards.
		/// </summary>
		public DomainControllerProxy(DateTime currentDateTime, string domain, string ipAddress, string name, string osVersion)
		{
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
