/*
 * Exposes Office option settings read-only: user name and initials as strings, then eight
 * OptionRuleType values for menus, dialogs, feedback, the language bar and clipboard behaviour.
 * Each property reads the wrapped entity on access, and the filter comes from the base.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class OfficeOptionProxy : FilteredConfigurationSettingProxy
    {
        private readonly OfficeOption _officeOption;

        public OfficeOptionProxy(OfficeOption officeOption) : base(officeOption)
        {
            _officeOption = officeOption;
        }

        public string UserName => _officeOption.UserName;

        public string Initials => _officeOption.Initials;

        /// <summary>
        /// OptionRuleType is also used by the Internet Explorer and Outlook proxies, so these
        /// values come from the same set as those rules.
        /// </summary>
        public OptionRuleType PersonalizedMenus => _officeOption.PersonalizedMenus;

        public OptionRuleType StartupDialogs => _officeOption.StartupDialogs;

        public OptionRuleType CustomerFeedback => _officeOption.CustomerFeedback;

        public OptionRuleType LanguageBar => _officeOption.LanguageBar;

        public OptionRuleType ShowOfficeClipboard => _officeOption.ShowOfficeClipboard;

        public OptionRuleType CollectWithoutShowingOfficeClipboard => _officeOption.CollectWithoutShowingOfficeClipboard;

        public OptionRuleType ShowOfficeClipboardIcon => _officeOption.ShowOfficeClipboardIcon;

        public OptionRuleType ShowStatusWhenCopying => _officeOption.ShowStatusWhenCopying;
    }
}
