/*
 * Holds Office user options: eight rule-typed switches for the clipboard, feedback, language bar,
 * menus and startup dialogs, plus the user name and initials. SameAs compares these field by
 * field.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class OfficeOption : FilteredConfigurationSetting, ISameAs<OfficeOption>
    {
        public OptionRuleType CollectWithoutShowingOfficeClipboard { get; set; }
        public OptionRuleType CustomerFeedback { get; set; }
        /// <summary>
        /// Initials and UserName are the only string fields here, and SameAs compares them
        /// case-sensitively.
        /// </summary>
        public string Initials { get; set; }
        public OptionRuleType LanguageBar { get; set; }
        public OptionRuleType PersonalizedMenus { get; set; }
        public OptionRuleType ShowOfficeClipboard { get; set; }
        public OptionRuleType ShowOfficeClipboardIcon { get; set; }
        public OptionRuleType ShowStatusWhenCopying { get; set; }
        public OptionRuleType StartupDialogs { get; set; }
        public string UserName { get; set; }

        public bool SameAs(OfficeOption o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }
            // Checks the ten own fields in declaration order, stopping at the first mismatch, and
            // ends with base.SameAs for the filter and shared fields. A null argument gives false.
            return CollectWithoutShowingOfficeClipboard == o.CollectWithoutShowingOfficeClipboard &&
                   CustomerFeedback == o.CustomerFeedback &&
                   Initials == o.Initials &&
                   LanguageBar == o.LanguageBar &&
                   PersonalizedMenus == o.PersonalizedMenus &&
                   ShowOfficeClipboard == o.ShowOfficeClipboard &&
                   ShowOfficeClipboardIcon == o.ShowOfficeClipboardIcon &&
                   ShowStatusWhenCopying == o.ShowStatusWhenCopying &&
                   StartupDialogs == o.StartupDialogs &&
                   UserName == o.UserName && base.SameAs(o);
        }
    }
}
