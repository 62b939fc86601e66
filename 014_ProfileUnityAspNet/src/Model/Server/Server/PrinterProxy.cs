/*
 * Pairs a printer name with a Select flag, both settable.
 */
namespace ProfileUnity.AspNet.Model.Server.Server
{
    public class PrinterProxy
    {
        public string Name { get; set; }
        public bool Select { get; set; }
    }
}
