/*
 * Records one licensed session: user SID, name and domain, the computer by name and BIOS UUID, a
 * laptop flag, optional last login and logout times, and a mode string.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using System;

namespace ProfileUnity.AspNet.Model.Server.License
{
    class LicenseUserProxy
    {
        public string Id { get; set; }
        public string UserSid { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public string ComputerName { get; set; }
        public string ComputerBiosUuid { get; set; }
        public bool IsLaptop { get; set; }
        /// <summary>
        /// Nullable, so either time can be absent without a placeholder date.
        /// </summary>
        public DateTime? LastLoginDate { get; set; }
        public DateTime? LastLogoutDate { get; set; }
        public string Mode { get; set; }
    }
}
