/*
 * Describes a licensed user: identity and domain, the computer used with its BIOS UUID, last login
 * and logout times, last status, license mode, and laptop and deleted flags.
 */
using ProfileUnity.Public.Enums;
using System;

namespace ProfileUnity.Public.Interfaces.License
{
    /// <summary>
    /// License User Dto
    /// </summary>
    public interface ILicenseUser
    {
        string Id { get; set; }
        string UserSid { get; set; }
        string UserName { get; set; }
        string Domain { get; set; }
        string ComputerName { get; set; }
        string ComputerBiosUuid { get; set; }
        DateTime LastLoginDate { get; set; }
        DateTime LastLogoutDate { get; set; }
        string LastStatusUpdate { get; set; }
        /// <summary>
        /// Standard EAL1 or High Assurance EAL2
        /// </summary>
        LicenseModeType Mode { get; set; }
        bool IsLaptop { get; set; }
        bool IsDeleted { get; set; }
    }
}
