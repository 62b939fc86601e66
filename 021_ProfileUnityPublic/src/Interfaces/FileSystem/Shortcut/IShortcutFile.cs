namespace ProfileUnity.Public.Interfaces.FileSystem.Shortcut
{
    /// <summary>
    /// Result of ParseShortcutFile; IconIndex picks one icon when the icon source holds several.
    /// </summary>
    public interface IShortcutFile
    {
        /// <summary>
        /// Friendly name of the shortcut
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Target of the shortcut
        /// </summary>
        string Target { get; set; }

        /// <summary>
        /// Comand line arguments passed to the target
        /// </summary>
        string Arguments { get; set; }

        /// <summary>
        /// Absolute path the target files or process resides
        /// </summary>
        string StartIn { get; set; }

        /// <summary>
        /// Comment
        /// </summary>
        string Comment { get; set; }

        /// <summary>
        /// Path to icon if different from target
        /// </summary>
        string Icon { get; set; }

        /// <summary>
        /// Index of icon if more than one
        /// </summary>
        int IconIndex { get; set; }
    }
}
