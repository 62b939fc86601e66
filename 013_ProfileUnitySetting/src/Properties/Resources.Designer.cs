namespace ProfileUnity.Setting.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        internal Resources() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("ProfileUnity.Setting.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        public static string GovModBanner => ResourceManager.GetString("GovModBanner");

        public static string GovModLoginBanner => ResourceManager.GetString("GovModLoginBanner");
    }
}
