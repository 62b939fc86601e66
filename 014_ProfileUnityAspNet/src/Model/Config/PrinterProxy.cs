/*
 * Getter-only view over a printer entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps a reference. Each property returns the matching
 * entity member at the moment it is read, so nothing is copied or cached. Enum values such as
 * Action and Port are forwarded without translation.
 */
using System;
using ProfileUnity.Public.Enums;
using p = ProfileUnity.Public.Entities.Modules.Printer;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class PrinterProxy : FilteredConfigurationSettingProxy
    {
        public PrinterProxy(p printer)
            : base(printer)
        {
            _printer = printer;
        }

        /// <summary>
        /// Assigned once in the constructor. All properties read through it.
        /// </summary>
        private readonly p _printer;

        public PrinterActionType Action
        {
            get
            {
                return _printer.Action;
            }
        }

        public Boolean ProcessActionPostLogin
        {
            get
            {
                return _printer.ProcessActionPostLogin;
            }
        }

        public String SharedPrinter
        {
            get
            {
                return _printer.SharedPrinter;
            }
        }

        public PrinterPortType Port
        {
            get
            {
                return _printer.Port;
            }
        }

        public Boolean AutoAdd
        {
            get
            {
                return _printer.AutoAdd;
            }
        }

        public Boolean SetAsDefault
        {
            get
            {
                return _printer.SetAsDefault;
            }
        }

        /// <summary>
        /// Both DoNot flags are forwarded as stored. This class does not combine them with
        /// SetAsDefault or Port.
        /// </summary>
        public Boolean DoNotDefaultIfLocalIsDefault
        {
            get
            {
                return _printer.DoNotDefaultIfLocalIsDefault;
            }
        }

        public Boolean DoNotCapturePortIfLocalIsOnPort
        {
            get
            {
                return _printer.DoNotCapturePortIfLocalIsOnPort;
            }
        }
    }
}
