/*
 * A printer name with a selected flag for list selection.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class PrinterProxy
    {
        public string Name { get; set; }
        public bool Select { get; set; }
    }
}
