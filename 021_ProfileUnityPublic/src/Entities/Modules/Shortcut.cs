using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;
using System;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Shortcut settings.
    /// </summary>
    public  class Shortcut : FilteredConfigurationSetting, ISameAs<Shortcut>
    {
        /// <summary>
        ///     Gets or sets the action to take.
        /// </summary>
        /// <value>The action.</value>
        public ActionType Action { get; set; }

        /// <summary>
        ///     Gets or sets the arguments to use.
        /// </summary>
        /// <value>The arguments.</value>
        public string Arguments { get; set; }

        /// <summary>
        ///     Gets or sets the fullpath icon file.
        /// </summary>
        /// <value>The icon.</value>
        public string Icon { get; set; }

        /// <summary>
        ///     Gets or sets the index to the icon.
        /// </summary>
        /// <value>The index to the icon.</value>
        public int IconIndex { get; set; }

        /// <summary>
        ///     Gets or sets the start menu location.
        /// </summary>
        /// <value>The location.</value>
        public ShortcutLocationType Location { get; set; }

        /// <summary>
        ///     Gets or sets the name of the shortcut.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to overwrite.
        /// </summary>
        /// <value><c>true</c> if to overwrite; otherwise, <c>false</c>.</value>
        public bool Overwrite { get; set; }

        /// <summary>
        ///     Gets or sets the type of the pinned location.
        /// </summary>
        /// <value>The type of the pinned location.</value>
        public ShortcutPinnedItemLocationType PinnedLocation { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to perform the action(s) after the user logs in.
        /// </summary>
        /// <value><c>true</c> if to process after the user logs in; otherwise, <c>false</c>.</value>
        public bool ProcessActionPostLogin { get; set; }

        /// <summary>
        ///     Gets or sets the fullpath directory to start in when clicked.
        /// </summary>
        /// <value>The start in.</value>
        public string StartIn { get; set; }

        /// <summary>
        ///     Gets or sets the fullpath to the target to execute when clicked.
        /// </summary>
        /// <value>The target.</value>
        public string Target { get; set; }

        /// <summary>
        ///     Gets or sets the type of the notification.
        /// </summary>
        /// <value>The type of the notification.</value>
        public ShortcutType Type { get; set; }

        /// <summary>
        ///     Gets or sets the type of window style to show when clicked.
        /// </summary>
        /// <value>The type of the window style.</value>
        public ShortcutWindowStyleType WindowStyle { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(Shortcut o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // Every shortcut field is compared, including PinnedLocation and IconIndex even when
            // the shortcut type does not use them, so unused leftovers still count as differences.
            return Action == o.Action &&
                   Arguments == o.Arguments &&
                   Icon == o.Icon &&
                   IconIndex == o.IconIndex &&
                   Location == o.Location &&
                   Name == o.Name &&
                   Overwrite == o.Overwrite &&
                   PinnedLocation == o.PinnedLocation &&
                   ProcessActionPostLogin == o.ProcessActionPostLogin &&
                   StartIn == o.StartIn &&
                   Target == o.Target &&
                   Type == o.Type &&
                   WindowStyle == o.WindowStyle &&
                   base.SameAs(o);
        }
    }
}
