/*
 * Holds one report section: a heading and a list of key/value dictionaries, each rendered as a
 * table or text block.
 */
using System.Collections.Generic;

namespace ProfileUnity.Report
{
    public class ReportSection
    {
        public string Header { get; set; }
        private List<IDictionary<string, string>> _objects = new List<IDictionary<string, string>>();

        public List<IDictionary<string, string>> Objects
        {
            get { return _objects; }
            set { _objects = value; }
        }
    }
}
