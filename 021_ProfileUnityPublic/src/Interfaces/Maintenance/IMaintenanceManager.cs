/*
 * A maintenance runner that exposes its ManagerState and raises StateChange with the new state. It
 * runs an Action followed by a callback, and one overload gives the callback a bool.
 */
#region

using ProfileUnity.Public.Enums;
using System;

#endregion

namespace ProfileUnity.Public.Interfaces.Maintenance
{
    public interface IMaintenanceManager
    {
        ManagerState State { get; }
        void RunInMaintenanceMode(Action process, Action callback);
        void RunInMaintenanceMode(Action process, Action<bool> callback = null);
        event EventHandler<ManagerState> StateChange;
    }
}
