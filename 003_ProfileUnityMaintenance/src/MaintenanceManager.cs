/*
 * Runs a caller-supplied action inside a maintenance window, moving the manager's state through
 * Stopping and Stopped before the action and through Starting and Running after it. StateChange is
 * raised whenever the state value changes. The finally block restores the running state and
 * reports success to the optional callback even when the action throws, and the exception then
 * propagates.
 */
#region Using Directives

using System;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Maintenance;
using ProfileUnity.Public.Enums;

#endregion

namespace ProfileUnity.Maintenance
{
    public class MaintenanceManager : IMaintenanceManager
    {
        private readonly ILogManager _logManager;
        private ManagerState _state;

        public MaintenanceManager(ILogManager logManager)
        {
            this._logManager = logManager;
        }

        public ManagerState State
        {
            get => this._state;

            private set
            {
                // Skipping unchanged values keeps repeated assignments from raising duplicate
                // StateChange notifications.
                if (this._state == value) return;

                this._state = value;

                this.OnStateChange();
            }
        }

        public event EventHandler<ManagerState>? StateChange;

        public void RunInMaintenanceMode(Action process, Action? callback = null)
        {
            // Adapts a parameterless callback to the bool overload by discarding the success flag.
            this.RunInMaintenanceMode(process, _ => callback?.Invoke());
        }

        public void RunInMaintenanceMode(Action process, Action<bool>? callback = null)
        {
            var success = false;

            try
            {
                // Turn off all Arbiters if they are running.
                this.State = ManagerState.Stopping;

                // Force a flip to stopped mode regardless.
                this.State = ManagerState.Stopped;

                this._logManager.Info(" ** Maintenance Mode Started ** ");

                process();

                // Set only after the process returns, so the callback receives false whenever the
                // process throws.
                success = true;
            }
            catch (Exception)
            {
                this._logManager.Error(" ** Maintenance Caught An Exception! ** ");
                // Rethrows the original exception, but the finally block still restores state and
                // invokes the callback first.
                throw;
            }
            finally
            {
                this._logManager.Info(" ** Maintenance Mode Stopped ** ");

                // Restore it back.
                this.State = ManagerState.Starting;

                // Force a flip to running mode regardless.
                this.State = ManagerState.Running;

                // Guarantee to pass in the status so this method is not constantly called again and again.
                callback?.Invoke(success);
            }
        }

        private void OnStateChange()
        {
            // Handlers run synchronously inside the State setter and receive the new state.
            this.StateChange?.Invoke(this, this.State);
        }
    }
}
