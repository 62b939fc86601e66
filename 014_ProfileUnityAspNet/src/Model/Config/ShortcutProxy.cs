/*
 * Getter-only view over a shortcut entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps a reference. Each property returns the matching
 * entity member when read. Target, arguments, icon, location, window style and flags reach callers
 * unchanged, with no validation or defaulting in this class.
 */
using ProfileUnity.Public.Enums;
using System;
using s = ProfileUnity.Public.Entities.Modules.Shortcut;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class ShortcutProxy : FilteredConfigurationSettingProxy
    {
        public ShortcutProxy(s shortcut)
            : base(shortcut)
        {
            _shortcut = shortcut;
        }

        private readonly s _shortcut;

        public ActionType Action
        {
            get
            {
                return _shortcut.Action;
            }
        }

        /// <summary>
        /// Kept separate from Target. No quoting or joining of the two is done here.
        /// </summary>
        public String Arguments
        {
            get
            {
                return _shortcut.Arguments;
            }
        }

        public String Icon
        {
            get
            {
                return _shortcut.Icon;
            }
        }

        /// <summary>
        /// Int32 index passed through as stored. It is not checked against the icon file.
        /// </summary>
        public Int32 IconIndex
        {
            get
            {
                return _shortcut.IconIndex;
            }
        }

        public ShortcutLocationType Location
        {
            get
            {
                return _shortcut.Location;
            }
        }

        public String Name
        {
            get
            {
                return _shortcut.Name;
            }
        }

        public Boolean Overwrite
        {
            get
            {
                return _shortcut.Overwrite;
            }
        }

        /// <summary>
        /// Read independently of Location. Nothing here requires a pinned location to match the
        /// shortcut's type or location.
        /// </summary>
        public ShortcutPinnedItemLocationType PinnedLocation
        {
            get
            {
                return _shortcut.PinnedLocation;
            }
        }

        public Boolean ProcessActionPostLogin
        {
            get
            {
                return _shortcut.ProcessActionPostLogin;
            }
        }

        public String StartIn
        {
            get
            {
                return _shortcut.StartIn;
            }
        }

        public String Target
        {
            get
            {
                return _shortcut.Target;
            }
        }

        public ShortcutType Type
        {
            get
            {
                return _shortcut.Type;
            }
        }

        public ShortcutWindowStyleType WindowStyle
        {
            get
            {
                return _shortcut.WindowStyle;
            }
        }
    }
}
