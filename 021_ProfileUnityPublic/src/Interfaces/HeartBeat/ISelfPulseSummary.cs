using System;
using System.Collections.Generic;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.HeartBeat
{
    /// <summary>
    /// Summary of one server's pulses. The indexer looks pulses up by name and has a defined result
    /// for names it does not find.
    /// </summary>
    public interface ISelfPulseSummary<TPulse> 
        where TPulse : IPulse
    {
        /// <summary>
        /// Server that produced the summary.
        /// </summary>
        string Server { get; set; }
        /// <summary>
        /// Version string reported by that server.
        /// </summary>
        string Version { get; set; }
        /// <summary>
        /// Time the summary was taken.
        /// </summary>
        DateTime TimeStamp { get; set; }
        /// <summary>
        /// A flat list of PULSE objects and their results
        /// </summary>
        IList<TPulse> Pulses { get; set; }
        /// <summary>
        /// Gets the state of a specific Pulse. If Pulse not found, returns Access
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        PulseState this[string name] { get; }
    }

    public interface ISelfPulseSummary : ISelfPulseSummary<IPulse>
    {
    }
}
