/*
 * Exposes a printer setting read-only: the action, whether it runs after login, the shared printer
 * name, the port, and the auto-add, default and local-conflict options. Each property reads the
 * wrapped entity on access.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class PrinterProxy : FilteredConfigurationSettingProxy
    {
        private readonly Printer _printer;

        public PrinterProxy(Printer printer) : base(printer)
        {
            _printer = printer;
        }

        public PrinterActionType Action => _printer.Action;

        public bool ProcessActionPostLogin => _printer.ProcessActionPostLogin;

        public string SharedPrinter => _printer.SharedPrinter;

        public PrinterPortType Port => _printer.Port;

        public bool AutoAdd => _printer.AutoAdd;

        public bool SetAsDefault => _printer.SetAsDefault;

        public bool DoNotDefaultIfLocalIsDefault => _printer.DoNotDefaultIfLocalIsDefault;

        public bool DoNotCapturePortIfLocalIsOnPort => _printer.DoNotCapturePortIfLocalIsOnPort;
    }
}
