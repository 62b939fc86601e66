/*
 * Adds to the base setting proxy a Filter property that wraps the setting's filter in a
 * FilterLiteProxy. The wrapper is built on first read and reused afterwards.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class FilteredConfigurationSettingProxy : ConfigurationSettingProxy
    {
        private readonly FilteredConfigurationSetting _filteredConfigurationSetting;
        private FilterLiteProxy _filterLiteProxy;

        public FilteredConfigurationSettingProxy(FilteredConfigurationSetting filteredConfigurationSetting) : base(filteredConfigurationSetting)
        {
            _filteredConfigurationSetting = filteredConfigurationSetting;
        }

        public FilterLiteProxy Filter
        {
            get
            {
                // Checked on every read, so the property returns null while the entity has no
                // filter, even if a wrapper was cached. The cached wrapper keeps the first filter
                // object seen, even if the entity's filter is later replaced.
                if (_filteredConfigurationSetting.Filter == null)
                {
                    return null;
                }

                return _filterLiteProxy ?? (_filterLiteProxy = new FilterLiteProxy(_filteredConfigurationSetting.Filter));
            }
        }
    }
}
