using ProfileUnity.Public.Entities.Modules;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.FileSystem.PrinterInstall
{
    /// <summary>
    /// Represents a .printer file object file format.
    /// </summary>
    public interface IPrinterInstallFile
    {
        /// <summary>
        /// Path of the source file the installs were parsed from.
        /// </summary>
        string File { get; set; }
        /// <summary>
        /// Uses the concrete entity type from Entities.Modules rather than IPrinterInstall, so
        /// elements must be that class.
        /// </summary>
        IList<global::ProfileUnity.Public.Entities.Modules.PrinterInstall> PrinterInstalls { get; set; }
    }
}
