/*
 * Describes one user entry for license listings: identifiers, user and computer names, and a
 * laptop flag. The login and logout times are nullable, so either can stay unset. All members are
 * plain settable properties.
 */
using System;
using ProfileUnity.Localization.Hydrator;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Web.Proxies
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
        public DateTime? LastLoginDate { get; set; }
        public DateTime? LastLogoutDate { get; set; }
        public string Mode { get; set; }
    }
}
