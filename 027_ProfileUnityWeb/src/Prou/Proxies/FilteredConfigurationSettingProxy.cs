/*
 * Serves as the base for module settings that can carry a filter. It adds only the Filter property
 * on top of ConfigurationSettingProxy.
 */
using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class FilteredConfigurationSettingProxy : ConfigurationSettingProxy
    {
        private readonly FilteredConfigurationSetting _filteredConfigurationSetting;
        private FilterLiteProxy _filterLiteProxy;

        public FilteredConfigurationSettingProxy(FilteredConfigurationSetting filteredConfigurationSetting)
            : base(filteredConfigurationSetting)
        {
            _filteredConfigurationSetting = filteredConfigurationSetting;
        }

        /// <summary>
        /// Null whenever the setting has no filter, and this is checked on every read. Otherwise
        /// one FilterLiteProxy is created on first read and reused, so a filter later swapped on
        /// the entity is not reflected.
        /// </summary>
        public FilterLiteProxy Filter => _filteredConfigurationSetting.Filter == null ? (FilterLiteProxy)null : _filterLiteProxy ?? (_filterLiteProxy = new FilterLiteProxy(_filteredConfigurationSetting.Filter));
    }
}
