using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ProfileUnity.Public.Interfaces.Report;

namespace ProfileUnity.Report.Csv
{
    /// <summary>
    /// Rows of values under named columns, written as CSV (RFC 4180): a header line with the columns in the order
    /// they were first set, then one line per row, a cell left unset being empty.
    /// </summary>
    internal class CsvReport : ICsvReport
    {
        private readonly List<string> _columns = new List<string>();
        private readonly List<Dictionary<string, object>> _rows = new List<Dictionary<string, object>>();

        public void AddRow()
        {
            _rows.Add(new Dictionary<string, object>());
        }

        /// <summary>
        /// The cell of the last row added in the named column.
        /// </summary>
        public object this[string column]
        {
            get => _rows.Last().TryGetValue(column, out var value) ? value : null;
            set
            {
                if (!_columns.Contains(column))
                {
                    _columns.Add(column);
                }

                _rows.Last()[column] = value;
            }
        }

        public Stream Run()
        {
            var csv = new StringBuilder();
            csv.Append(string.Join(",", _columns.Select(Escape))).Append("\r\n");
            foreach (var row in _rows)
            {
                csv.Append(string.Join(",", _columns.Select(c => Escape(row.TryGetValue(c, out var value) ? value?.ToString() : null)))).Append("\r\n");
            }

            return new MemoryStream(Encoding.UTF8.GetBytes(csv.ToString()));
        }

        /// <summary>
        /// A value holding a comma, quote or line break is quoted, its quotes doubled.
        /// </summary>
        private static string Escape(string value)
        {
            if (value == null)
            {
                return "";
            }

            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
