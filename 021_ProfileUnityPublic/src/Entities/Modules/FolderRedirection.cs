/*
 * Describes redirecting one shell folder to a target folder or custom path, and how files move
 * during the redirection. The file options cover the transfer rule, a bandwidth cap, exclusions,
 * sync and migration limits, cleanup and session isolation. SameAs reports whether two
 * redirections hold identical values in all of these fields and in the inherited ones.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class FolderRedirection : FilteredConfigurationSetting, ISameAs<FolderRedirection>
    {
        /// <summary>
        /// This numeric limit is read with BandwidthSize for its unit. For example, a limit of 5
        /// with two different BandwidthSize values gives two different settings in SameAs.
        /// </summary>
        public int BandwidthLimit { get; set; }
        public BandwidthSizeType BandwidthSize { get; set; }
        public string CustomPath { get; set; }
        public string Exclude { get; set; }
        public FolderRedirectFileTransferRuleType FileTransferRule { get; set; }
        public bool HidePreviousPathAfterRedirect { get; set; }
        /// <summary>
        /// The cap flag and the limit are stored and compared separately. Two entries with the cap
        /// off but different BandwidthLimit values therefore do not match.
        /// </summary>
        public bool LimitBandwidth { get; set; }
        public string RedirectToFolder { get; set; }
        public bool OnlyMigrateExistingFiles { get; set; }
        public bool OnlySyncLocalShellFolders { get; set; }
        public bool OnlySyncNewFiles { get; set; }
        public bool ResetToDefault { get; set; }
        public RedirectionType Redirection { get; set; }
        public bool RemoveExtraneousFiles { get; set; }
        public bool SessionIsolation { get; set; }
        public ShellFolderType ShellFolder { get; set; }

        public bool SameAs(FolderRedirection o)
        {
            if (o == null) { return false;}
            if (ReferenceEquals(this, o)) { return true;}

            // Compares all sixteen own properties. RedirectToFolder, CustomPath and Exclude are
            // ordinal strings, so a trailing backslash or a change in letter case makes two
            // entries differ.
            return BandwidthLimit == o.BandwidthLimit &&
                   BandwidthSize == o.BandwidthSize &&
                   CustomPath == o.CustomPath &&
                   Exclude == o.Exclude &&
                   FileTransferRule == o.FileTransferRule &&
                   HidePreviousPathAfterRedirect == o.HidePreviousPathAfterRedirect &&
                   LimitBandwidth == o.LimitBandwidth &&
                   OnlyMigrateExistingFiles == o.OnlyMigrateExistingFiles && 
                   OnlySyncLocalShellFolders == o.OnlySyncLocalShellFolders &&
                   OnlySyncNewFiles == o.OnlySyncNewFiles &&
                   Redirection == o.Redirection &&
                   RedirectToFolder == o.RedirectToFolder &&
                   RemoveExtraneousFiles == o.RemoveExtraneousFiles &&
                   ResetToDefault == o.ResetToDefault && 
                   SessionIsolation == o.SessionIsolation &&
                   ShellFolder == o.ShellFolder &&
                   base.SameAs(o);
        }
    }
}
