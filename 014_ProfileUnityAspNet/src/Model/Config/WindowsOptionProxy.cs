/*
 * Getter-only view over a Windows options entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps a reference. Every property is a direct read of
 * the matching entity member at call time, so changes to the entity show through. Options come in
 * three shapes: OptionRuleType values, plain Boolean switches and strings such as rename targets
 * and the wallpaper path.
 */
using System;
using ProfileUnity.Public.Enums;
using wo = ProfileUnity.Public.Entities.Modules.WindowsOption;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class WindowsOptionProxy : FilteredConfigurationSettingProxy
    {
        public WindowsOptionProxy(wo windowsOption)
            : base(windowsOption)
        {
            _windowsOption = windowsOption;
        }

        /// <summary>
        /// Set once in the constructor and never replaced.
        /// </summary>
        private readonly wo _windowsOption;

        /// <summary>
        /// Several options use OptionRuleType rather than Boolean. They carry whatever states that
        /// enum defines instead of a simple on or off, and they are forwarded unchanged.
        /// </summary>
        public OptionRuleType CommandPromptHere
        {
            get
            {
                return _windowsOption.CommandPromptHere;
            }
        }

        public OptionRuleType DesktopCleanupWizard
        {
            get
            {
                return _windowsOption.DesktopCleanupWizard;
            }
        }

        public OptionRuleType PersonalizedMenus
        {
            get
            {
                return _windowsOption.PersonalizedMenus;
            }
        }

        public OptionRuleType RemoveShortcutToPrefix
        {
            get
            {
                return _windowsOption.RemoveShortcutToPrefix;
            }
        }

        /// <summary>
        /// Rename strings are returned as stored. This class applies no default when they are null
        /// or empty.
        /// </summary>
        public String RenameMyComputer
        {
            get
            {
                return _windowsOption.RenameMyComputer;
            }
        }

        public String RenameMyNetwork
        {
            get
            {
                return _windowsOption.RenameMyNetwork;
            }
        }

        public Boolean SortStartMenu
        {
            get
            {
                return _windowsOption.SortStartMenu;
            }
        }

        public OptionRuleType TabAutoComplete
        {
            get
            {
                return _windowsOption.TabAutoComplete;
            }
        }

        /// <summary>
        /// Wallpaper and WallpaperStyle are independent reads. The style is returned even when no
        /// wallpaper path is set.
        /// </summary>
        public String Wallpaper
        {
            get
            {
                return _windowsOption.Wallpaper;
            }
        }

        public WallpaperStyleType WallpaperStyle
        {
            get
            {
                return _windowsOption.WallpaperStyle;
            }
        }

        public Boolean Volume
        {
            get
            {
                return _windowsOption.Volume;
            }
        }

        /// <summary>
        /// The lock-key flags are forwarded separately for each key.
        /// </summary>
        public Boolean CapsLock
        {
            get
            {
                return _windowsOption.CapsLock;
            }
        }

        public Boolean NumLock
        {
            get
            {
                return _windowsOption.NumLock;
            }
        }

        public Boolean ScrollLock
        {
            get
            {
                return _windowsOption.ScrollLock;
            }
        }

        /// <summary>
        /// User and system font flags are separate reads with no precedence applied here.
        /// </summary>
        public Boolean UserInstalledFonts
        {
            get
            {
                return _windowsOption.UserInstalledFonts;
            }
        }

        public Boolean SystemInstalledFonts
        {
            get
            {
                return _windowsOption.SystemInstalledFonts;
            }
        }

        public Boolean UserFileAssociations
        {
            get
            {
                return _windowsOption.UserFileAssociations;
            }
        }

        /// <summary>
        /// The refresh and spooler flags are plain Boolean reads. This class performs no refresh or
        /// restart itself.
        /// </summary>
        public Boolean MappedDriveRefresh
        {
            get
            {
                return _windowsOption.MappedDriveRefresh;
            }
        }

        public Boolean DesktopRefresh
        {
            get
            {
                return _windowsOption.DesktopRefresh;
            }
        }

        public Boolean RestartSpooler
        {
            get
            {
                return _windowsOption.RestartSpooler;
            }
        }

        public Boolean PrinterRefresh
        {
            get
            {
                return _windowsOption.PrinterRefresh;
            }
        }
    }
}
