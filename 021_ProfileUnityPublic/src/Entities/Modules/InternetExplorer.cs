/*
 * Holds browser preferences (download folder, start page, favorites sorting, a favorites menu rule
 * and a connection wizard flag) with a value comparison.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class InternetExplorer : FilteredConfigurationSetting, ISameAs<InternetExplorer>
    {
        public string DownloadDirectory { get; set; }
        /// <summary>
        /// Uses the same OptionRuleType as the Office options and is compared as a plain enum
        /// value.
        /// </summary>
        public OptionRuleType PersonalizedFavMenu { get; set; }
        public bool RemoveInternetConnectionWizard { get; set; }
        public bool SortFavorites { get; set; }
        public string StartPage { get; set; }

        /// <summary>
        /// A null argument gives false and the same instance gives true. Otherwise the five own
        /// fields are compared first, followed by the filter and shared fields.
        /// </summary>
        public bool SameAs(InternetExplorer o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return DownloadDirectory == o.DownloadDirectory &&
                   PersonalizedFavMenu == o.PersonalizedFavMenu &&
                   RemoveInternetConnectionWizard == o.RemoveInternetConnectionWizard &&
                   SortFavorites == o.SortFavorites &&
                   StartPage == o.StartPage &&
                   base.SameAs(o);
        }
    }
}
