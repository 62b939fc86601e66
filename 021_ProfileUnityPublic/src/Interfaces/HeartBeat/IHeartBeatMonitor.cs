/*
 * Monitors heartbeats by exposing a manager state with change events, the local summary, summaries
 * across the cluster and a rescan, and raises SummaryCollected as summaries arrive. The
 * non-generic form fixes both type parameters to the base summary interfaces and adds service
 * manager behavior with heartbeat monitor settings.
 */
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.HeartBeat
{
    public interface IHeartBeatMonitor<out TSelfPulseSummary, TPulseSummary>
        where TSelfPulseSummary : ISelfPulseSummary
        where TPulseSummary : IPulseSummary
    {
        ManagerState State { get; }

        IList<ICollection<IPulseSummary>> GetClusterSummary();

        TSelfPulseSummary GetLocalSummary();

        void Rescan();

        event EventHandler<ManagerState> StateChange;

        event EventHandler<TPulseSummary> SummaryCollected;
    }

    public interface IHeartBeatMonitor : IHeartBeatMonitor<ISelfPulseSummary, IPulseSummary>, IProuServiceManager<IHeartBeatMonitorProuSettings>
    {
    }
}
