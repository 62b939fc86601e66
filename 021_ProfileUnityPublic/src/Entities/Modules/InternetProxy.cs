/*
 * Holds proxy settings: a fixed server with address and port, an automatic configuration script,
 * auto-detection, local bypass and exclusions. SameAs compares two such settings by value.
 */
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class InternetProxy : FilteredConfigurationSetting, ISameAs<InternetProxy>
    {
        public bool BypassProxyForLocal { get; set; }
        public bool DetectSettings { get; set; }
        public string Exclude { get; set; }
        public string ProxyAddress { get; set; }
        /// <summary>
        /// The port is compared as an int on its own. An address string with the port embedded in
        /// it therefore differs from the same address and port split across both fields.
        /// </summary>
        public int ProxyPort { get; set; }
        public string ScriptAddress { get; set; }
        public bool UseProxyServer { get; set; }
        public bool UseScript { get; set; }

        public bool SameAs(InternetProxy o)
        {
            if (o == null) { return false;}
            if (ReferenceEquals(this, o)) { return true;}

            // Flags and their related values are all compared, even when a value is unused.
            // UseScript off with different ScriptAddress values still counts as different.
            return BypassProxyForLocal == o.BypassProxyForLocal && 
                   DetectSettings == o.DetectSettings && 
                   Exclude == o.Exclude &&
                   ProxyAddress == o.ProxyAddress && 
                   ProxyPort == o.ProxyPort && 
                   ScriptAddress == o.ScriptAddress &&
                   UseProxyServer == o.UseProxyServer &&
                   UseScript == o.UseScript &&
                   base.SameAs(o);
        }
    }
}
