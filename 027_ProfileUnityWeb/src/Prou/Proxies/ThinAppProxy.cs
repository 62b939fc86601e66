/*
 * Read-only view of a ThinApp module setting. Each property forwards to the wrapped entity on
 * every read, and the base proxy gets the same instance.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class ThinAppProxy : FilteredConfigurationSettingProxy
    {
        private readonly ThinApp _thinApp;

        /// <summary>
        /// The entity is stored without a null check, so a null argument only fails when a getter
        /// is first read.
        /// </summary>
        public ThinAppProxy(ThinApp thinApp) : base(thinApp)
        {
            _thinApp = thinApp;
        }

        public ThinAppActionType Action
        {
            get { return _thinApp.Action; }
        }

        public string ThinRegLocation
        {
            get { return _thinApp.ThinRegLocation; }
        }

        public string Package
        {
            get { return _thinApp.Package; }
        }

        public bool KeepUnauthorized
        {
            get { return _thinApp.KeepUnauthorized; }
        }

        public bool DoNotRegister
        {
            get { return _thinApp.DoNotRegister; }
        }

        public bool CreateShortcutsAndRegistryKeys
        {
            get { return _thinApp.CreateShortcutsAndRegistryKeys; }
        }

        public bool DelayRefresh
        {
            get { return _thinApp.DelayRefresh; }
        }

        public bool RegisterAsync
        {
            get { return _thinApp.RegisterAsync; }
        }

        public bool RemoveWhenOutOfScope
        {
            get { return _thinApp.RemoveWhenOutOfScope; }
        }

        public bool LimitBandwidth
        {
            get { return _thinApp.LimitBandwidth; }
        }

        /// <summary>
        /// BandwidthLimit and BandwidthSize are returned whatever LimitBandwidth holds. The proxy
        /// does not tie these values together or check their range, so views must check
        /// LimitBandwidth themselves.
        /// </summary>
        public int BandwidthLimit
        {
            get { return _thinApp.BandwidthLimit; }
        }

        public BandwidthSizeType BandwidthSize
        {
            get { return _thinApp.BandwidthSize; }
        }
    }
}
