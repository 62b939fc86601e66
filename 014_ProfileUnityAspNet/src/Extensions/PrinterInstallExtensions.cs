/*
 * Adapts a parsed printer install file to the PrinterInstall entries used elsewhere, through one
 * extension method that reads the file's PrinterInstalls property.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Interfaces.FileSystem.PrinterInstall;

namespace ProfileUnity.AspNet.Extensions
{
    internal static class PrinterInstallExtensions
    {
        public static IList<PrinterInstall> PrinterInstallFileToPrinterInstallEntries(this IPrinterInstallFile printerInstallFile)
        {
            // Throws NullReferenceException on a null file; otherwise returns PrinterInstalls
            // unchanged.
            return printerInstallFile.PrinterInstalls;
        }
    }
}
