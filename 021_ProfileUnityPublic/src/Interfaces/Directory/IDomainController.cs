/*
 * Read-only controller details, including its current date and time and its OS version.
 */
using System;

namespace ProfileUnity.Public.Interfaces.Directory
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
