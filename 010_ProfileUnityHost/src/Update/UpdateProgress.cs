/*
 * Holds the state of one update run: its Id, the messages added so far, the download percentage
 * and the run state.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Host.Update
{
    [Serializable]
    internal class UpdateProgress : IUpdateProgress
    {
        public Guid Id { get; set; }
        public List<string> Messages { get; set; }
        public int DownloadProgress { get; set; }
        public UpdateProgressState ProgressState { get; set; }
    }
}
