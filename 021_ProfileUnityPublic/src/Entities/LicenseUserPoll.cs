/*
 * Entity pairing a timestamp with a user count.
 */
using System;
using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.Public.Entities;

public class LicenseUserPoll : ProuEntity, ILicenseUserPoll
{
    public DateTime Timestamp { get; set; }
    public long UserCount { get; set; }
}
