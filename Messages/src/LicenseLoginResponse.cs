namespace Messages
{
    /// <summary>
    /// Tag carries the reason when the login is refused.
    /// </summary>
    public class LicenseLoginResponse : ProfileUnityMessage
    {
        public bool LoginValid { get; set; }

        public string Tag { get; set; }
    }
}
