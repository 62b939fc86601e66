/*
 * Wraps an AppStream application setting so views can bind to it. The constructor passes the same
 * setting to the base filtered proxy and keeps a reference for the shortcut-style values. Each
 * getter reads that setting directly.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Model-friendly version of configuration setting <see cref="AppstreamApp"/>
    /// </summary>
    internal class AppstreamAppProxy : FilteredConfigurationSettingProxy
    {
        private readonly AppstreamApp _appstreamApp;

        /// <summary>
        /// Constructor
        /// </summary>
        public AppstreamAppProxy(AppstreamApp appstreamApp) : base(appstreamApp)
        {
            _appstreamApp = appstreamApp;
        }

        public string Arguments => _appstreamApp.Arguments;
        public string Icon => _appstreamApp.Icon;
        /// <summary>
        /// IconIndex is returned as stored, with no range check against Icon here.
        /// </summary>
        public int IconIndex => _appstreamApp.IconIndex;
        public string Name => _appstreamApp.Name;
        public string StartIn => _appstreamApp.StartIn;
        public string Target => _appstreamApp.Target;
    }
}
