/*
 * Read-only view of a Windows options setting for the web layer. Each property reads the wrapped
 * entity at access time, and the base proxy receives the same entity.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class WindowsOptionProxy : FilteredConfigurationSettingProxy
    {
        private readonly WindowsOption _windowsOption;
        public WindowsOptionProxy(WindowsOption windowsOption) : base(windowsOption)
        {
            _windowsOption = windowsOption;
        }
        /// <summary>
        /// Several options are OptionRuleType values rather than booleans. The enum is handed on
        /// unchanged, with no mapping to on or off.
        /// </summary>
        public OptionRuleType CommandPromptHere => _windowsOption.CommandPromptHere;

        public OptionRuleType DesktopCleanupWizard => _windowsOption.DesktopCleanupWizard;

        public OptionRuleType PersonalizedMenus => _windowsOption.PersonalizedMenus;

        public OptionRuleType RemoveShortcutToPrefix => _windowsOption.RemoveShortcutToPrefix;

        /// <summary>
        /// The rename text is returned as stored, including null or empty values, with no
        /// defaulting here.
        /// </summary>
        public string RenameMyComputer => _windowsOption.RenameMyComputer;

        public string RenameMyNetwork => _windowsOption.RenameMyNetwork;

        public bool SortStartMenu => _windowsOption.SortStartMenu;

        public OptionRuleType TabAutoComplete => _windowsOption.TabAutoComplete;

        /// <summary>
        /// Wallpaper and WallpaperStyle are independent reads, and neither is checked against the
        /// other.
        /// </summary>
        public string Wallpaper => _windowsOption.Wallpaper;

        public WallpaperStyleType WallpaperStyle => _windowsOption.WallpaperStyle;

        /// <summary>
        /// From here on each member is a plain flag read straight from the entity.
        /// </summary>
        public bool Volume => _windowsOption.Volume;

        public bool CapsLock => _windowsOption.CapsLock;

        public bool NumLock => _windowsOption.NumLock;

        public bool ScrollLock => _windowsOption.ScrollLock;

        public bool UserInstalledFonts => _windowsOption.UserInstalledFonts;

        public bool SystemInstalledFonts => _windowsOption.SystemInstalledFonts;

        public bool UserFileAssociations => _windowsOption.UserFileAssociations;

        public bool MappedDriveRefresh => _windowsOption.MappedDriveRefresh;

        public bool DesktopRefresh => _windowsOption.DesktopRefresh;

        public bool RestartSpooler => _windowsOption.RestartSpooler;

        public bool PrinterRefresh => _windowsOption.PrinterRefresh;
    }
}
