/*
 * Exposes Outlook settings read-only: delete, send and save rules, message format and editor,
 * profile prompting, and auto-archive options. Most are OptionRuleType values or booleans. The
 * intervals are plain ints whose units differ, as noted below.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class OutlookProxy : FilteredConfigurationSettingProxy
    {
        private readonly Outlook _outlook;

        public OutlookProxy(Outlook outlook) : base(outlook)
        {
            _outlook = outlook;
        }

        public OptionRuleType WarnBeforePermDelete => _outlook.WarnBeforePermDelete;

        public OutlookDeleteRuleType EmptyDeleted => _outlook.EmptyDeleted;

        public OptionRuleType RemoveExtraLinesInPlain => _outlook.RemoveExtraLinesInPlain;

        public OptionRuleType SaveCopyToSentItems => _outlook.SaveCopyToSentItems;

        public OptionRuleType AutoSaveUnsent => _outlook.AutoSaveUnsent;

        /// <summary>
        /// In minutes, per the name. AutoArchiveIntervalInDays is in days, and CleanOutInterval has
        /// no unit of its own but takes it from CleanOutIntervalType.
        /// </summary>
        public int AutoSaveUnsentIntervalInMinutes => _outlook.AutoSaveUnsentIntervalInMinutes;

        public OutlookMessageFormatType MessageFormat => _outlook.MessageFormat;

        public OptionRuleType UseWordAsEditor => _outlook.UseWordAsEditor;

        public OptionRuleType PromptForProfile => _outlook.PromptForProfile;

        public OptionRuleType AutoArchive => _outlook.AutoArchive;

        public int AutoArchiveIntervalInDays => _outlook.AutoArchiveIntervalInDays;

        public bool PromptBeforeAutoArchive => _outlook.PromptBeforeAutoArchive;

        public bool DeleteExpiredItems => _outlook.DeleteExpiredItems;

        public bool ShowArchiveFolder => _outlook.ShowArchiveFolder;

        /// <summary>
        /// The number and its unit type come as two separate properties and are not combined here.
        /// </summary>
        public int CleanOutInterval => _outlook.CleanOutInterval;

        public CalendarIntervalType CleanOutIntervalType => _outlook.CleanOutIntervalType;

        public string AutoArchiveFullPath => _outlook.AutoArchiveFullPath;
    }
}
