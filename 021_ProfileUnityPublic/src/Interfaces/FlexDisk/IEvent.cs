using Newtonsoft.Json;
using System;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// Event Object
    /// </summary>
    public interface IEvent
    {
        /// <summary>
        /// The date and time of the event in ISO 8601 format
        /// </summary>
        DateTime Time { get; set; }

        /// <summary>
        /// Theredirect name of the event
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// The machine value for the event if applicable
        /// </summary>
        string Machine { get; set; }

        /// <summary>
        /// The user value for the event if applicable
        /// </summary>
        string User { get; set; }

        /// <summary>
        /// The host node an operation was processed on
        /// </summary>
        string Node { get; set; }

        /// <summary>
        /// The total processing time in seconds
        /// </summary>
        int ProcessTime { get; set; }

        /// <summary>
        /// The objects that were processed from the event operation
        /// </summary>
        string Objects { get; set; }

        /// <summary>
        /// Contains the data or error message of the event operation
        /// </summary>
        string Result { get; set; }

        /// <summary>
        /// The tag value of the event if applicable
        /// </summary>
        string Tag { get; set; }

        string VcServerName { get; set; }
    }
}
