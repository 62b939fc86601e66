using ProfileUnity.Public.Interfaces.Object;

// Ignore Spelling: Adapters

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Local Printer Install module settings.
    /// </summary>
    public class PrinterInstall : FilteredConfigurationSetting, ISameAs<PrinterInstall>
    {
        /// <summary>
        ///     Gets or sets the name of the printer
        /// </summary>
        /// <value>The name of the printer. </value>
        public virtual string PrinterName { get; set; }

        /// <summary>
        ///     Gets or sets the name of the printer port type
        /// </summary>
        /// <value>The name of the port.</value>
        public virtual string PortName { get; set; }

        /// <summary>
        ///     Gets or sets the printer driver to use
        /// </summary>
        /// <value>The printer driver.</value>
        public virtual string PrinterDriver { get; set; }

        /// <summary>
        ///     Gets or sets the printer driver INF file.
        /// </summary>
        /// <value>The printer driver INF path.</value>
        public virtual string PrinterDriverInfPath { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(PrinterInstall o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // Names, driver and INF path are compared as exact strings; a trailing space or
            // different case makes two installs differ.
            return PrinterName == o.PrinterName &&
                   PortName == o.PortName &&
                   PrinterDriver == o.PrinterDriver &&
                   PrinterDriverInfPath == o.PrinterDriverInfPath &&
                   base.SameAs(o);
        }
    }
}
