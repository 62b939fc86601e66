/*
 * Carries the same user and machine fields as LicenseLoginRequest, field for field, as a separate
 * message type.
 */
namespace Messages
{
    public class LicenseLogoutRequest : ProfileUnityMessage
    {
        public string UserSid { get; set; }

        public string UserName { get; set; }

        public string Domain { get; set; }

        public string ComputerName { get; set; }

        public string ComputerBiosUuid { get; set; }

        public bool IsLaptop { get; set; }
    }
}
