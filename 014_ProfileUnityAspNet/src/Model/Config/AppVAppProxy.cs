/*
 * Wraps an App-V application setting so views can bind to it. The constructor hands the same
 * setting to the base filtered proxy and keeps its own reference for the App-V values. Each
 * property reads the wrapped setting on every access, so nothing is cached.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Model-friendly version of configuration setting <see cref="AppVApp"/>
    /// </summary>
    internal class AppVAppProxy : FilteredConfigurationSettingProxy
    {
        private readonly AppVApp _appvApp;

        /// <summary>
        /// Constructor
        /// </summary>
        public AppVAppProxy(AppVApp appvApp) : base(appvApp)
        {
            _appvApp = appvApp;
        }

        /// <summary>
        /// These getters only pass values through, with no defaulting or checks.
        /// </summary>
        public AppVActionType Action => _appvApp.Action;
        public string Path => _appvApp.Path;
        public string LocalCacheOverridePath => _appvApp.LocalCacheOverridePath;
        public string DeploymentConfigurationFile => _appvApp.DeploymentConfigurationFile;
        public string UserConfigurationFile => _appvApp.UserConfigurationFile;
    }
}
