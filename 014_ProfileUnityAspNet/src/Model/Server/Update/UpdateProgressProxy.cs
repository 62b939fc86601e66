/*
 * Reports update progress by id, with messages, an integer download progress and a state string.
 */
using System.Collections.Generic;

namespace ProfileUnity.AspNet.Model.Server.Update
{
    class UpdateProgressProxy
    {
        public string Id { get; set; }
        public List<string> Messages { get; set; }
        public int DownloadProgress { get; set; }
        public string ProgressState { get; set; }
    }
}
