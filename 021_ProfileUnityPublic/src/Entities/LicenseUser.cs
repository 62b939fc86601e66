/*
 * Licensed user record with machine identity, login times and mode, plus helpers that build user
 * and machine keys from it.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.Public.Entities;

public class LicenseUser : ProuEntity, ILicenseUser
{
    public string UserSid { get; set; }
    public string UserName { get; set; }
    public string Domain { get; set; }
    public string ComputerName { get; set; }
    public string ComputerBiosUuid { get; set; }
    public DateTime LastLoginDate { get; set; }
    public DateTime LastLogoutDate { get; set; }
    public string LastStatusUpdate { get; set; }
    public LicenseModeType Mode { get; set; }
    public bool IsLaptop { get; set; }
    public bool IsDeleted { get; set; }

    public string ToMachineId()
    {
        // BIOS UUID "U1" and name "PC1" give "U1-PC1"; null parts concatenate as empty, leaving
        // "-" when both are null.
        return ComputerBiosUuid + "-" + ComputerName;
    }

    public string ToUserId()
    {
        // A null SID becomes an empty string, so callers always get a non-null key.
        return UserSid ?? "";
    }
}
