/*
 * Exposes Internet Explorer settings read-only: start page and download directory as strings, a
 * favorites-menu rule, and two booleans. Each property reads the wrapped entity when accessed, and
 * the filtered base supplies the Filter property.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class InternetExplorerProxy : FilteredConfigurationSettingProxy
    {
        private readonly InternetExplorer _internetExplorer;

        public InternetExplorerProxy(InternetExplorer internetExplorer) : base(internetExplorer)
        {
            _internetExplorer = internetExplorer;
        }

        public string StartPage => _internetExplorer.StartPage;

        public string DownloadDirectory => _internetExplorer.DownloadDirectory;

        public OptionRuleType PersonalizedFavMenu => _internetExplorer.PersonalizedFavMenu;

        public bool SortFavorites => _internetExplorer.SortFavorites;

        public bool RemoveInternetConnectionWizard => _internetExplorer.RemoveInternetConnectionWizard;
    }
}
