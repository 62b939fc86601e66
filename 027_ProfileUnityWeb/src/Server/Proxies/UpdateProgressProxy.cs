/*
 * Tracks one update run: its id, progress messages, download progress and a state name.
 */
using System.Collections.Generic;

namespace ProfileUnity.Web.Server.Proxies
{
    internal class UpdateProgressProxy
    {
        public string Id { get; set; }
        public List<string> Messages { get; set; }
        public int DownloadProgress { get; set; }
        public string ProgressState { get; set; }
    }
}
