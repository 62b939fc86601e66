/*
 * Collects event statistics: counters, raw timing samples in seconds, per-user sample lists,
 * averages and standard deviations, the extreme events and the full event list. The class only
 * stores these values; callers fill and compute them.
 */
using System.Collections.Generic;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class EventResponseProxy
    {
        /// <summary>
        /// Leaves no collection or extreme-event property null, so callers can add samples or read
        /// properties without null checks.
        /// </summary>
        public EventResponseProxy()
        {
            // set everything to good values to start
            TotalEvents = 0;
            // TotalConnects and TotalDisconnects are not assigned here but still start at 0 as int
            // defaults, and every average and deviation starts at 0.0.
            TotalError = 0;
            // The key is a string chosen by the caller, and each value is a list of that key's
            // process-time samples in seconds.
            UserProcessTimesSeconds = new Dictionary<string, List<double>>();
            ConnectTimesSeconds = new List<double>();
            DisconnectTimesSeconds = new List<double>();
            ProcessTimesSeconds = new List<double>();
            // Each extreme starts as an empty EventProxy, with Time at DateTime.MinValue and null
            // strings, rather than null, so an unset extreme can only be told apart by those
            // defaults.
            MaxConnectProcessTimeEvent = new EventProxy();
            MinConnectProcessTimeEvent = new EventProxy();
            MaxDisconnectProcessTimeEvent = new EventProxy();
            MinDisconnectProcessTimeEvent = new EventProxy();
            MaxConnectTimeEvent = new EventProxy();
            MinConnectTimeEvent = new EventProxy();
            EventList = new List<EventProxy>();
        }

        public int TotalEvents { get; set; }
        public int TotalConnects { get; set; }
        public int TotalDisconnects { get; set; }
        public int TotalError { get; set; }
        public Dictionary<string, List<double>> UserProcessTimesSeconds { get; set; }
        public List<double> ConnectTimesSeconds { get; set; }
        public List<double> DisconnectTimesSeconds { get; set; }
        public List<double> ProcessTimesSeconds { get; set; }
        public double AvgConnectProcessTimeSeconds { get; set; }
        public double StdDevConnectProcessTime { get; set; }
        public double AvgDisconnectProcessTimeSeconds { get; set; }
        public double StdDevDisconnectProcessTime { get; set; }
        public double AvgProcessTimeSeconds { get; set; }
        public double StdDevProcessTime { get; set; }
        public EventProxy MaxConnectProcessTimeEvent { get; set; }
        public EventProxy MaxDisconnectProcessTimeEvent { get; set; }
        public EventProxy MinConnectProcessTimeEvent { get; set; }
        public EventProxy MinDisconnectProcessTimeEvent { get; set; }
        public EventProxy MaxConnectTimeEvent { get; set; }
        public EventProxy MinConnectTimeEvent { get; set; }
        public List<EventProxy> EventList { get; set; } 
    }
}
