/*
 * Exposes a folder redirection setting read-only: which shell folder or custom path is redirected
 * and where to, how files are moved or synced, bandwidth limits and exclusions. Every property
 * reads the wrapped entity on each access, and filtering comes from the base class.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class FolderRedirectionProxy : FilteredConfigurationSettingProxy
    {
        private readonly FolderRedirection _folderRedirection;

        public FolderRedirectionProxy(FolderRedirection folderRedirection) : base(folderRedirection)
        {
            _folderRedirection = folderRedirection;
        }

        public ShellFolderType ShellFolder => _folderRedirection.ShellFolder;

        public string CustomPath => _folderRedirection.CustomPath;

        public bool SessionIsolation => _folderRedirection.SessionIsolation;

        public RedirectionType Redirection => _folderRedirection.Redirection;

        public bool ResetToDefault => _folderRedirection.ResetToDefault;

        public string RedirectToFolder => _folderRedirection.RedirectToFolder;

        public bool HidePreviousPathAfterRedirect => _folderRedirection.HidePreviousPathAfterRedirect;

        public FolderRedirectFileTransferRuleType FileTransferRule => _folderRedirection.FileTransferRule;

        public bool OnlyMigrateExistingFiles => _folderRedirection.OnlyMigrateExistingFiles;

        public bool RemoveExtraneousFiles => _folderRedirection.RemoveExtraneousFiles;

        public bool OnlySyncNewFiles => _folderRedirection.OnlySyncNewFiles;

        public bool OnlySyncLocalShellFolders => _folderRedirection.OnlySyncLocalShellFolders;

        /// <summary>
        /// LimitBandwidth, BandwidthLimit and BandwidthSize are passed through separately. Nothing
        /// here combines them into one limit or checks that the limit is positive.
        /// </summary>
        public bool LimitBandwidth => _folderRedirection.LimitBandwidth;

        public int BandwidthLimit => _folderRedirection.BandwidthLimit;

        public BandwidthSizeType BandwidthSize => _folderRedirection.BandwidthSize;

        public string Exclude => _folderRedirection.Exclude;
    }
}
