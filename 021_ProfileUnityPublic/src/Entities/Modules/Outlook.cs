using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

// Ignore Spelling: Zs

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Outlook settings.
    /// </summary>
    public class Outlook : FilteredConfigurationSetting, ISameAs<Outlook>
    {
        /// <summary>
        ///     Gets or sets the auto archive option.
        /// </summary>
        /// <value>The automatic archive.</value>
        public OptionRuleType AutoArchive { get; set; }

        /// <summary>
        ///     Gets or sets the auto archive full path of archived items.
        /// </summary>
        /// <value>The full name of the automatic archive.</value>
        public string AutoArchiveFullPath { get; set; }

        /// <summary>
        ///     Gets or sets the automatic archive interval in days.
        /// </summary>
        /// <value>The automatic archive interval in days.</value>
        public int AutoArchiveIntervalInDays { get; set; }

        /// <summary>
        ///     Gets or sets the automatic save unsent option.
        /// </summary>
        /// <value>The automatic save unsent.</value>
        public OptionRuleType AutoSaveUnsent { get; set; }

        /// <summary>
        ///     Gets or sets the interval in minutes between auto saves.
        /// </summary>
        /// <value>The interval in minutes.</value>
        public int AutoSaveUnsentIntervalInMinutes { get; set; }

        /// <summary>
        ///     Gets or sets the clean out interval value.
        /// </summary>
        /// <value>The clean out interval.</value>
        public int CleanOutInterval { get; set; }

        /// <summary>
        ///     Gets or sets the type of clean out interval.
        /// </summary>
        /// <value>The type of the clean out interval.</value>
        public CalendarIntervalType CleanOutIntervalType { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to delete expired items.
        /// </summary>
        /// <value><c>true</c> if [delete expired items]; otherwise, <c>false</c>.</value>
        public bool DeleteExpiredItems { get; set; }

        /// <summary>
        ///     Gets or sets the empty deleted items folder option.
        /// </summary>
        /// <value>The empty deleted.</value>
        public OutlookDeleteRuleType EmptyDeleted { get; set; }

        /// <summary>
        ///     Gets or sets the message format option.
        /// </summary>
        /// <value>The message format.</value>
        public OutlookMessageFormatType MessageFormat { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to prompt before auto archive.
        /// </summary>
        /// <value><c>true</c> if [prompt before automatic archive]; otherwise, <c>false</c>.</value>
        public bool PromptBeforeAutoArchive { get; set; }

        /// <summary>
        ///     Gets or sets the prompt for profile option.
        /// </summary>
        /// <value>The prompt for profile.</value>
        public OptionRuleType PromptForProfile { get; set; }

        /// <summary>
        ///     Gets or sets the remove extra lines in plain text messages option.
        /// </summary>
        /// <value>The remove extra lines in plain.</value>
        public OptionRuleType RemoveExtraLinesInPlain { get; set; }

        /// <summary>
        ///     Gets or sets the save copy to sent items option.
        /// </summary>
        /// <value>The save copy to sent items.</value>
        public OptionRuleType SaveCopyToSentItems { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to show the archive folder.
        /// </summary>
        /// <value><c>true</c> if [show archive folder]; otherwise, <c>false</c>.</value>
        public bool ShowArchiveFolder { get; set; }

        /// <summary>
        ///     Gets or sets the use word as editor option.
        /// </summary>
        /// <value>The use word as editor.</value>
        public OptionRuleType UseWordAsEditor { get; set; }

        /// <summary>
        ///     Gets or sets the warn before permanent deleting option.
        /// </summary>
        /// <value>The warn before permanent deleting.</value>
        public OptionRuleType WarnBeforePermDelete { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(Outlook o)
        {
            // A null argument is never similar; returning before the field list keeps the
            // comparison from dereferencing it.
            if (o == null) return false;
            // The same instance is always similar to itself, so the field by field comparison is
            // skipped.
            if ((object)this == o) return true;
            // Every stored field takes part, compared with ordinal string equality, so paths that
            // differ only in case count as different. Any field added to this class must be added
            // here too or edits to it will go unnoticed.
            return AutoArchive == o.AutoArchive &&
                   AutoArchiveFullPath == o.AutoArchiveFullPath &&
                   AutoArchiveIntervalInDays == o.AutoArchiveIntervalInDays &&
                   AutoSaveUnsent == o.AutoSaveUnsent &&
                   AutoSaveUnsentIntervalInMinutes == o.AutoSaveUnsentIntervalInMinutes &&
                   CleanOutInterval == o.CleanOutInterval &&
                   CleanOutIntervalType == o.CleanOutIntervalType &&
                   DeleteExpiredItems == o.DeleteExpiredItems &&
                   EmptyDeleted == o.EmptyDeleted &&
                   MessageFormat == o.MessageFormat &&
                   PromptBeforeAutoArchive == o.PromptBeforeAutoArchive &&
                   PromptForProfile == o.PromptForProfile &&
                   RemoveExtraLinesInPlain == o.RemoveExtraLinesInPlain &&
                   SaveCopyToSentItems == o.SaveCopyToSentItems &&
                   ShowArchiveFolder == o.ShowArchiveFolder &&
                   UseWordAsEditor == o.UseWordAsEditor &&
                   WarnBeforePermDelete == o.WarnBeforePermDelete &&
                   base.SameAs(o);
        }
    }
}
