using System;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IFlexWebMethod interface
    /// </summary>
    public interface IFlexDiskMethodWebApi
    {
        /// <summary>
        /// Method type- GET, PUT, POST, DELETE
        /// </summary>
        string MethodType { get; }

        /// <summary>
        /// Hide Flex Nodes
        /// </summary>
        bool HideFlexDiskManagement { get; }

        /// <summary>
        /// Occurs when OnFail.
        /// </summary>
        event EventHandler<FlexDiskMethodWebApiArg> OnFail;

        /// <summary>
        /// Occurs when OnSuccess.
        /// </summary>
        event EventHandler<FlexDiskMethodWebApiArg> OnSuccess;
    }
}
