using System;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{ 
    /// <summary>
    /// Represents An application in use on disk
    /// </summary>
    public interface IApplicationInUse
    {
        /// <summary>
        /// Account the application use is reported for.
        /// </summary>
        string Username { get; set; }
        /// <summary>
        /// Identifier of the application in use.
        /// </summary>
        string ApplicationId { get; set; }
        /// <summary>
        /// Display name of the application in use.
        /// </summary>
        string ApplicationName { get; set; }
        /// <summary>
        /// Virtual machine the application runs on.
        /// </summary>
        string VmName { get; set; }
        /// <summary>
        /// Path of the disk the application is served from.
        /// </summary>
        string DiskPath { get; set; }
    }
}
