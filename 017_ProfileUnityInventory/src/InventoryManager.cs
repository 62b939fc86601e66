/*
 * Deletes stored SystemCollector records older than a configured number of days, on an hourly
 * timer while auto-purge is on. Start, Stop and the database's state-change event move the manager
 * between Stopped and Running under one lock. Start also requests one purge immediately. Every
 * purge takes the same lock, so it never overlaps a start, a stop or another purge.
 */
using System;
using ProfileUnity.Public.Entities.Collectors;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Inventory;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using Timer = System.Timers.Timer;

namespace ProfileUnity.Inventory
{
    public class InventoryManager:IInventoryManager
    {
        private readonly ILogManager _logManager;
        private readonly IStatDatabaseManager _statDatabaseManager;
        /// <summary>
        /// Interval is in milliseconds: 3,600,000 ms is one hour between timer-driven purges.
        /// </summary>
        private readonly Timer _purgeTimer = new(3600000);
        private readonly object _serviceLock=new();

        public ManagerState State { get; private set; }

        /// <summary>
        /// True when the setting and the running state disagree; for example, AutoPurge on while
        /// Stopped, or AutoPurge off while Running.
        /// </summary>
        public bool RestartRequired => Settings.AutoPurge != (State==ManagerState.Running);

        public void Restart()
        {
            Stop();
            Start();
        }

        public IInventoryProuSettings Settings { get; }


        public InventoryManager(ILogManager logManager,IStatDatabaseManager statDatabaseManager,IInventoryProuSettings inventoryProuSettings)
        {
            _logManager = logManager;
            _statDatabaseManager = statDatabaseManager;
            Settings = inventoryProuSettings;
            _statDatabaseManager.StateChange += StatDatabaseManagerOnStateChange;
            _purgeTimer.Elapsed += TimerElapsed;
        }


        public void Start()
        {
            lock(_serviceLock)
            {
                // Starting is refused while AutoPurge is off, so Restart with the setting off
                // leaves the manager stopped.
                if (!Settings.AutoPurge || State==ManagerState.Running || State==ManagerState.Starting)
                    return;
                State=ManagerState.Starting;
                _logManager.Info("Inventory Manager Starting");
                if(!_purgeTimer.Enabled)
                    _purgeTimer.Start();
                // Requests a purge right away instead of waiting an hour for the first tick; it
                // needs the lock this method holds.
                ThreadUtility.Start(()=>TimerElapsed(null,null));
                State=ManagerState.Running;
                _logManager.Info("Inventory Manager Started");
            }
        }

        public void Stop()
        {
            lock(_serviceLock)
            {
                if (State==ManagerState.Stopped || State==ManagerState.Stopping)
                    return;
                _logManager.Info("Inventory Manager Stopping");
                State=ManagerState.Stopping;
                if(_purgeTimer.Enabled)
                    _purgeTimer.Stop();
                _logManager.Info("Inventory Manager Stopped");
                State=ManagerState.Stopped;
            }

        }


        private void StatDatabaseManagerOnStateChange(object sender, ManagerState managerState)
        {
            // Any database state other than Running stops purging, so no deletes are attempted
            // against an unavailable store.
            if (managerState==ManagerState.Running && Settings.AutoPurge)
                Start();
            else
                Stop();
        }

        private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // DaysToKeep is cast to int, so a fractional setting is cut down to whole days.
            PurgeRecords((int) Settings.DaysToKeep);
        }

        public void PurgeRecords(int recordsToKeepInDays=30)
        {
            lock(_serviceLock)
            {
                var keepListTime = TimeSpan.FromDays(recordsToKeepInDays);
                try
                {
                    var list = _statDatabaseManager.GetAll<SystemCollector>();
                    foreach(var entry in list)
                    {
                        // Age is measured against local time. With 30 days to keep, an entry
                        // exactly 30 days old is deleted.
                        if (DateTime.Now - entry.Timestamp>=keepListTime)
                            _statDatabaseManager.Delete<SystemCollector>(entry.Id);
                    }

                }
                catch (Exception e)
                {
                    // An exception ends the loop, so the remaining entries wait for the next
                    // purge.
                    _logManager.Error(e,"Inv record purge");
                }
            }
        }
    }
}
