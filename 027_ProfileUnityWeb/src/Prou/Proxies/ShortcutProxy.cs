/*
 * Read-only view of a Shortcut module setting for the web layer. Every getter reads the wrapped
 * entity on each access, so it always shows the entity's current values.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class ShortcutProxy : FilteredConfigurationSettingProxy
    {
        private readonly Shortcut _shortcut;

        /// <summary>
        /// The same entity goes to the base proxy and is also kept here for the shortcut-specific
        /// getters.
        /// </summary>
        public ShortcutProxy(Shortcut shortcut) : base(shortcut)
        {
            _shortcut = shortcut;
        }

        public ActionType Action => _shortcut.Action;

        public string Arguments => _shortcut.Arguments;

        public string Icon => _shortcut.Icon;

        public int IconIndex => _shortcut.IconIndex;

        public ShortcutLocationType Location => _shortcut.Location;

        /// <summary>
        /// Name, Target, Arguments and StartIn come back exactly as stored, with no trimming or
        /// path handling.
        /// </summary>
        public string Name => _shortcut.Name;

        public bool Overwrite => _shortcut.Overwrite;

        public ShortcutPinnedItemLocationType PinnedLocation => _shortcut.PinnedLocation;

        public bool ProcessActionPostLogin => _shortcut.ProcessActionPostLogin;

        public string StartIn => _shortcut.StartIn;

        public string Target => _shortcut.Target;

        public ShortcutType Type => _shortcut.Type;

        public ShortcutWindowStyleType WindowStyle => _shortcut.WindowStyle;
    }
}
