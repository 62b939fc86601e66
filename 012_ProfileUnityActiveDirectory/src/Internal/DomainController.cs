/*
 * Holds the domain name, IP address, current time, name and OS version of one domain controller as
 * read-only values. DomainControllerSearcher fills it from System.DirectoryServices data. Program
 * serializes it to JSON through its public getters.
 */
using System;
using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.ActiveDirectory.Internal;

internal class DomainController : IDomainController
{
    private readonly DateTime _currentDateTime;
    private readonly string _domain;
    private readonly string _ipAddress;
    private readonly string _name;
    private readonly string _osVersion;

    public string Domain => _domain;
    public string IpAddress => _ipAddress;
    public DateTime CurrentDateTime => _currentDateTime;
    public string Name => _name;
    public string OsVersion => _osVersion;

    /// <summary>
    /// Stores each argument as given, with no null checks, so a controller that reports no IP
    /// address keeps null here.
    /// </summary>
    public DomainController(string domain, string ipAddress, DateTime currentDateTime, string name, string osVersion)
    {
        _domain = domain;
        _ipAddress = ipAddress;
        _currentDateTime = currentDateTime;
        _name = name;
        _osVersion = osVersion;
    }
}
