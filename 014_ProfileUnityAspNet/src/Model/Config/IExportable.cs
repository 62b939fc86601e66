using System;
using ProfileUnity.AspNet.Model.Login;
using ProfileUnity.Public.Entities;
using Newtonsoft.Json;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Interface for all configuration exports, denoting exported data is separate to aid tracking and extensible authorisation.
    /// </summary>
    internal interface IExportable
    {
        /// <summary>
        /// Timestamp of when the configuration export was created 
        /// </summary>
        DateTime Exported { get; }

        /// <summary>
        /// The ProfileUnity Server version this configuration was exported from 
        /// </summary>
        string ProfileUnityVersion { get; }
    }
}
