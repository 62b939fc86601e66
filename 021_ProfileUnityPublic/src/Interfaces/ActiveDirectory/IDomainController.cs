/*
 * Read-only description of a domain controller, including its current date and time.
 */
using System;

namespace ProfileUnity.Public.Interfaces.ActiveDirectory
{
    public interface IDomainController
    {
        string Domain { get; }
        string IpAddress { get; }
        DateTime CurrentDateTime { get; }
        string Name { get; }
        string OsVersion { get; }
    }
}
