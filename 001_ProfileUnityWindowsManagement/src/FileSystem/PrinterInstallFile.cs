/*
 * Reads a printer install CSV from raw bytes into PrinterInstall entries, one for each data line.
 * Parse decodes the bytes and skips blank and header lines. It hands each remaining line to
 * SplitCsvLine and then maps the cells by position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ProfileUnity.Public.Interfaces.FileSystem.PrinterInstall;

namespace ProfileUnity.WindowsManagement.FileSystem
{
    /// <summary>
    /// The printers listed in a printer install CSV: one printer a line, as PrinterName, PortName,
    /// PrinterDriver, PrinterDriverInfPath. A header line naming PrinterName is skipped, as are
    /// blank lines.
    /// </summary>
    public class PrinterInstallFile : IPrinterInstallFile
    {
        public string File { get; set; }

        public IList<Public.Entities.Modules.PrinterInstall> PrinterInstalls { get; set; } = new List<Public.Entities.Modules.PrinterInstall>();

        public static PrinterInstallFile Parse(byte[] bytes)
        {
            var file = new PrinterInstallFile();
            // UTF-8 is the default, but a byte order mark at the start selects its own encoding
            // instead.
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                        continue;
                    var cells = SplitCsvLine(line);
                    // The header test runs on every line, not only the first. Any line whose first
                    // cell is PrinterName, compared without case, is dropped.
                    if (cells[0].Equals("PrinterName", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Missing trailing cells become null, and cells past the fourth are ignored.
                    file.PrinterInstalls.Add(new Public.Entities.Modules.PrinterInstall
                    {
                        PrinterName = cells[0],
                        PortName = cells.Count > 1 ? cells[1] : null,
                        PrinterDriver = cells.Count > 2 ? cells[2] : null,
                        PrinterDriverInfPath = cells.Count > 3 ? cells[3] : null
                    });
                }
            }
            return file;
        }

        /// <summary>
        /// Cells are comma separated; a quoted cell may hold commas, and "" inside it is a quote.
        /// </summary>
        private static IList<string> SplitCsvLine(string line)
        {
            var cells = new List<string>();
            var cell = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                // Inside quotes, a doubled quote adds one literal quote and skips its partner. Any
                // other quote toggles quoted mode and is dropped. For example, a,"b,c","x ""y"""
                // gives the cells a, then b,c, then x "y".
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else if (c == '"')
                    quoted = !quoted;
                else if (c == ',' && !quoted)
                {
                    cells.Add(cell.ToString().Trim());
                    cell.Clear();
                }
                else
                    cell.Append(c);
            }
            // The last cell is always added, so even an empty line returns one empty cell and
            // cells[0] exists. Trimming also removes spaces that sat inside quotes at a cell's
            // edges.
            cells.Add(cell.ToString().Trim());
            return cells;
        }
    }
}
