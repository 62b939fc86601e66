namespace ProfileUnity.Public.Interfaces.FileSystem.PrinterInstall
{
    /// <summary>
    /// Represents the printer installs for a file of type IPrinterInstallFile
    /// </summary>
    public interface IPrinterInstall
    {
        /// <summary>
        /// Friendly name of the printer
        /// </summary>
        string PrinterName { get; set; }
        /// <summary>
        /// Installation port
        /// </summary>
        string PortName { get; set; }
        /// <summary>
        /// Driver model name
        /// </summary>
        string PrinterDriver { get; set; }
        /// <summary>
        /// Driver model path/file combination
        /// </summary>
        string PrinterDriverInfPath { get; set; }   
    }
}
