/*
 * License user copied from another ILicenseUser, with LastLogoutDate set to the current UTC time
 * rather than copied; members not assigned here, such as LastStatusUpdate, IsLaptop and IsDeleted,
 * keep their defaults.
 */
using ProfileUnity.Public.Interfaces.License;
using System;

namespace ProfileUnity.Public.Entities;

public class FailedLicenseUser : LicenseUser, IFailedLicenseUser
{
    public FailedLicenseUser() { }

    public FailedLicenseUser(ILicenseUser user)
    {
        UserSid = user.UserSid;
        UserName = user.UserName;
        Domain = user.Domain;
        ComputerName = user.ComputerName;
        ComputerBiosUuid = user.ComputerBiosUuid;
        LastLoginDate = user.LastLoginDate;
        LastLogoutDate = DateTime.UtcNow;
        Mode = user.Mode;
    }
}
