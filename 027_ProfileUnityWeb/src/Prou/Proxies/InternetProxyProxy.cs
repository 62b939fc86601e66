/*
 * Wraps an internet proxy setting, so the class name pairs this folder's Proxy suffix with the
 * entity's own name. Detection, script and server options pass through unchanged.
 */
using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class InternetProxyProxy : FilteredConfigurationSettingProxy
    {
        private readonly InternetProxy _internetProxy;

        public InternetProxyProxy(InternetProxy internetProxy)
            : base(internetProxy)
        {
            _internetProxy = internetProxy;
        }

        public bool DetectSettings => _internetProxy.DetectSettings;

        public bool UseScript => _internetProxy.UseScript;

        public string ScriptAddress => _internetProxy.ScriptAddress;

        public bool UseProxyServer => _internetProxy.UseProxyServer;

        public string ProxyAddress => _internetProxy.ProxyAddress;

        /// <summary>
        /// Passed as a plain int, with no range check here.
        /// </summary>
        public int ProxyPort => _internetProxy.ProxyPort;

        public bool BypassProxyForLocal => _internetProxy.BypassProxyForLocal;

        public string Exclude => _internetProxy.Exclude;
    }
}
