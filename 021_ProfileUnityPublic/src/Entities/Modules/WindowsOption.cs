using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Windows Option settings.
    /// </summary>
    public class WindowsOption : FilteredConfigurationSetting, ISameAs<WindowsOption>
    {
        /// <summary>
        ///     Gets or sets the command prompt here option.
        /// </summary>
        /// <value>The command prompt here.</value>
        public OptionRuleType CommandPromptHere { get; set; }

        /// <summary>
        ///     Gets or sets the desktop cleanup wizard option.
        /// </summary>
        /// <value>The desktop cleanup wizard.</value>
        public OptionRuleType DesktopCleanupWizard { get; set; }

        /// <summary>
        ///     Gets or sets the personalized menus option.
        /// </summary>
        /// <value>Personalized menus.</value>
        public OptionRuleType PersonalizedMenus { get; set; }

        /// <summary>
        ///     Gets or sets the remove shortcut to prefix option.
        /// </summary>
        /// <value>The remove shortcut to prefix.</value>
        public OptionRuleType RemoveShortcutToPrefix { get; set; }

        /// <summary>
        ///     Gets or sets the computer account name.
        /// </summary>
        /// <value>Name of the computer.</value>
        public string RenameMyComputer { get; set; }

        /// <summary>
        ///     Gets or sets the name of the network.
        /// </summary>
        /// <value>The name of the network.</value>
        public string RenameMyNetwork { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to sort start menu.
        /// </summary>
        /// <value><c>true</c> if to sort the start menu; otherwise, <c>false</c>.</value>
        public bool SortStartMenu { get; set; }

        /// <summary>
        ///     Gets or sets the tab auto complete option.
        /// </summary>
        /// <value>The tab automatic complete.</value>
        public OptionRuleType TabAutoComplete { get; set; }

        /// <summary>
        ///     Gets or sets the wallpaper.
        /// </summary>
        /// <value>The wallpaper.</value>
        public string Wallpaper { get; set; }

        /// <summary>
        ///     Gets or sets the wallpaper style.
        /// </summary>
        /// <value>The wallpaper style.</value>
        public WallpaperStyleType WallpaperStyle { get; set; }

        /// <summary>
        /// These switches carry no documentation; each takes part in the comparison below.
        /// </summary>
        public bool Volume { get; set; }
        public bool CapsLock { get; set; }
        public bool NumLock { get; set; }
        public bool ScrollLock { get; set; }
        public bool UserInstalledFonts { get; set; }
        public bool SystemInstalledFonts { get; set; }
        public bool UserFileAssociations { get; set; }
        public bool MappedDriveRefresh { get; set; }
        public bool DesktopRefresh { get; set; }
        public bool RestartSpooler { get; set; }
        public bool PrinterRefresh { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(WindowsOption o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // Every option and switch is compared; a new property must be added here or changes to
            // it will not be seen as a difference.
            return CommandPromptHere == o.CommandPromptHere &&
                   DesktopCleanupWizard == o.DesktopCleanupWizard &&
                   PersonalizedMenus == o.PersonalizedMenus &&
                   RemoveShortcutToPrefix == o.RemoveShortcutToPrefix &&
                   RenameMyComputer == o.RenameMyComputer &&
                   RenameMyNetwork == o.RenameMyNetwork &&
                   SortStartMenu == o.SortStartMenu &&
                   TabAutoComplete == o.TabAutoComplete &&
                   Wallpaper == o.Wallpaper &&
                   WallpaperStyle == o.WallpaperStyle &&
                   Volume == o.Volume &&
                   CapsLock == o.CapsLock &&
                   NumLock == o.NumLock &&
                   ScrollLock == o.ScrollLock &&
                   UserInstalledFonts == o.UserInstalledFonts &&
                   SystemInstalledFonts == o.SystemInstalledFonts &&
                   UserFileAssociations == o.UserFileAssociations &&
                   MappedDriveRefresh == o.MappedDriveRefresh &&
                   DesktopRefresh == o.DesktopRefresh &&
                   RestartSpooler == o.RestartSpooler &&
                   PrinterRefresh == o.PrinterRefresh &&
                   base.SameAs(o);
        }
    }
}
