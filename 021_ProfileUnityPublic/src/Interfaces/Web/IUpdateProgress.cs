/*
 * Settable contract reporting an update: its id, collected messages, a download progress number
 * and its state.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IUpdateProgress
    {
        Guid Id { get; set; }
         List<string> Messages { get; set; }
         int DownloadProgress { get; set; }
         UpdateProgressState ProgressState { get; set; }
    }
}
