/*
 * Takes comma-separated query strings; each list property reparses its string on every read and
 * returns a new list each time.
 */
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class ApplicationReportSearchParams
    {
        public string Application { get; set; }

        public string Group { get; set; }

        public string User { get; set; }

        public string Config { get; set; }

        public List<string> Applications => Split(Application);

        public List<string> Groups => Split(Group);

        public List<string> Users => Split(User);

        public List<string> Configs => Split(Config);

        /// <summary>
        /// Null or empty input gives an empty list; otherwise entries are trimmed and blanks
        /// dropped, so "VLC, , Firefox " yields ["VLC", "Firefox"].
        /// </summary>
        private static List<string> Split(string s)
        {
            if (string.IsNullOrEmpty(s))
                return new List<string>();
            var a = s.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            return a.Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();
        }
    }
}
