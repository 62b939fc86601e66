/*
 * A printer search that takes a server name and returns a list of strings.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Printer
{
    public interface IPrinterManager
    {
        IList<string> Search(string server);
    }
}
