/*
 * A count of concurrent users taken at one point in time.
 */
using System;

namespace ProfileUnity.Public.Interfaces.License
{
    public interface ILicenseUserPoll
    {
        DateTime Timestamp { get; set; }
        long UserCount { get; set; }
    }
}
