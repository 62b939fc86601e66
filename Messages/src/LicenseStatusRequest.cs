/*
 * Like the login request but without user name and domain, and it adds a Timestamp beside the base
 * FromDate.
 */
using System;

namespace Messages
{
    public class LicenseStatusRequest : ProfileUnityMessage
    {
        public string UserSid { get; set; }

        public string ComputerName { get; set; }

        public string ComputerBiosUuid { get; set; }

        public bool IsLaptop { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
