/*
 * Getter-only view over a printer install entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps it. The four string properties return the
 * entity's printer name, port, driver and driver INF path unchanged on each read.
 */
using System;
using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class PrinterInstallProxy : FilteredConfigurationSettingProxy
    {
        public PrinterInstallProxy(PrinterInstall printerInstall)
            : base(printerInstall)
        {
            _printerInstall = printerInstall;
        }

        /// <summary>
        /// Assigned once in the constructor and read by every property.
        /// </summary>
        private readonly PrinterInstall _printerInstall;

        public String PrinterName
        {
            get
            {
                return _printerInstall.PrinterName;
            }
        }

        public String PortName
        {
            get
            {
                return _printerInstall.PortName;
            }
        }

        public String PrinterDriver
        {
            get
            {
                return _printerInstall.PrinterDriver;
            }
        }

        public String PrinterDriverInfPath
        {
            get
            {
                return _printerInstall.PrinterDriverInfPath;
            }
        }
    }
}
