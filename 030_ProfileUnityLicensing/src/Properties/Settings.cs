namespace ProfileUnity.Licensing.Properties
{
    /// <summary>
    /// Application settings of the licence managers: Tinit and Kinit are saved once the trial stamp and the free-hours
    /// allowance have been written to the registry, so that their later absence reads as tampering, not as a first run.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Tinit
        {
            get { return ((bool)(this["Tinit"])); }
            set { this["Tinit"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Kinit
        {
            get { return ((bool)(this["Kinit"])); }
            set { this["Kinit"] = value; }
        }
    }
}
