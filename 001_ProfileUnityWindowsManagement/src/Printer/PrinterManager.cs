/*
 * Uses the two-call spooler pattern. A first EnumPrinters call with no buffer reports the byte
 * count needed. A buffer of that size is then filled and read as an array of PRINTER_INFO_1
 * records, whose names are copied into a list before the buffer is freed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Printer;

namespace ProfileUnity.WindowsManagement.Printer
{
    /// <summary>
    /// Lists the printers of a print server through the spooler (EnumPrinters). Remote printers
    /// come back as "\\server\printer".
    /// </summary>
    public class PrinterManager : IPrinterManager
    {
        private const int PRINTER_ENUM_NAME = 0x00000008;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        private readonly ILogManager _logManager;

        public PrinterManager(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public IList<string> Search(string server)
        {
            // A bare name gets the UNC prefix, e.g. "srv" becomes "\\srv"; an empty name, or one
            // already prefixed, is passed as given.
            var serverName = server.IsEmpty() || server.StartsWith(@"\\") ? server : @"\\" + server;
            var printers = new List<string>();

            EnumPrinters(PRINTER_ENUM_NAME, serverName, 1, IntPtr.Zero, 0, out var needed, out _);
            // A zero size means no printers or an error: no error or ERROR_INSUFFICIENT_BUFFER
            // yields an empty list, and any other error throws.
            if (needed == 0)
            {
                var error = Marshal.GetLastWin32Error();
                if (error != 0 && error != ERROR_INSUFFICIENT_BUFFER)
                    throw new Win32Exception(error);
                return printers;
            }

            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!EnumPrinters(PRINTER_ENUM_NAME, serverName, 1, buffer, needed, out _, out var returned))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // Records lie back to back, so record i starts i times the struct size into the
                // buffer. Their strings live in the same buffer, and PtrToStructure copies them
                // out before it is freed.
                var size = Marshal.SizeOf<PRINTER_INFO_1>();
                for (var i = 0; i < returned; i++)
                {
                    var info = Marshal.PtrToStructure<PRINTER_INFO_1>(buffer + i * size);
                    printers.Add(info.pName);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            _logManager.Info("Found {0} printers on {1}.", printers.Count, server);
            return printers;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_1
        {
            public int Flags;
            public string pDescription;
            public string pName;
            public string pComment;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(int flags, string name, int level, IntPtr pPrinterEnum, int cbBuf, out int pcbNeeded, out int pcReturned);
    }
}
