/*
 * Holds a validity flag and a Tag, shaped like LicenseLoginResponse.
 */
namespace Messages
{
    public class LicenseStatusResponse : ProfileUnityMessage
    {
        public bool IsValid { get; set; }

        public string Tag { get; set; }
    }
}
