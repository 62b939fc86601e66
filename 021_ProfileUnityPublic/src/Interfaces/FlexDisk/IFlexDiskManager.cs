using System;
using System.Security;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.HeartBeat;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// Extends IHeartBeat, so the manager reports its own pulse state to heartbeat monitors.
    /// </summary>
    public interface IFlexDiskManager : IHeartBeat
    {
        /// <summary>
        /// Sets the RestClient queing timeout 
        /// </summary>
        int WebApiTimeoutInSeconds { get; set; }
        /// <summary>
        /// Occurs when a request to FlexDisk Management Api Web fails. 
        /// </summary>
        event EventHandler<FlexDiskMethodWebApiArg> OnFail;
        /// <summary>
        /// Occurs when a request to FlexDisk Management Api Web succeeds.
        /// </summary>
        event EventHandler<FlexDiskMethodWebApiArg> OnSuccess;

        /// <summary>
        /// Restarts the FlexDisk NT Service
        /// </summary>
        void RestartFlexDiskNtService();
        /// <summary>
        /// Starts the FlexDisk NT Service
        /// </summary>
        void StartFlexDiskNtService();
        /// <summary>
        /// Stops the FlexDisk NT Service
        /// </summary>
        void StopFlexDiskNtService();
        /// <summary>
        /// Applies any changed settings on Prou to the FlexDisk local Configuration file. 
        /// </summary>
        void UpdateFlexDiskServiceSettingsLocally();

        ///  <summary>
        /// Returns the running status of the FlexDisk NT service
        ///  </summary>
        ///  <returns>true if the FlexDisk NT service in running otherwise false</returns>
        bool GetFlexDiskRunningStatus();

        /// <summary>
        /// Returns true if the FlexDisk NT service is configured to start automatically
        /// </summary>
        /// <returns></returns>
        bool IsFlexDiskAutoStart();

        /// <summary>
        /// Returns a  RestAPI instance to manage the Web interface
        /// </summary>
        /// <param name="flexDiskServerId"></param>
        /// <returns></returns>
        IFlexDiskWebApi Web(string flexDiskServerId = null);

        ///  <summary>
        /// Returns a  RestAPI instance to manage the Web interface
        ///  </summary>
        /// <param name="baseAddress"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        ///  <returns>"the,IFlexDiskWebApi instance to mange the Web interface."</returns>
        IFlexDiskWebApi Web(string baseAddress, string username, SecureString password, string domain);
    }
}
