using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;
using System;

// Ignore Spelling: Zs

#pragma warning disable 1591

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Network Printer module settings.
    /// </summary>
    public class Printer : FilteredConfigurationSetting, ISameAs<Printer>
    {
        /// <summary>
        /// Printer properties carry no documentation; the comparison below covers every one of
        /// them.
        /// </summary>
        public PrinterActionType Action { get; set; }
        public bool AutoAdd { get; set; }
        public bool DoNotCapturePortIfLocalIsOnPort { get; set; }
        public bool DoNotDefaultIfLocalIsDefault { get; set; }
        public PrinterPortType Port { get; set; }
        public bool ProcessActionPostLogin { get; set; }
        public bool SetAsDefault { get; set; }
        public string SharedPrinter { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(Printer o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // SharedPrinter is compared case sensitively, so the same share written in different
            // case counts as a change.
            return Action == o.Action &&
                   AutoAdd == o.AutoAdd &&
                   DoNotCapturePortIfLocalIsOnPort == o.DoNotCapturePortIfLocalIsOnPort &&
                   DoNotDefaultIfLocalIsDefault == o.DoNotDefaultIfLocalIsDefault &&
                   Port == o.Port &&
                   ProcessActionPostLogin == o.ProcessActionPostLogin &&
                   SetAsDefault == o.SetAsDefault &&
                   SharedPrinter == o.SharedPrinter &&
                   base.SameAs(o);
        }
    }
}
