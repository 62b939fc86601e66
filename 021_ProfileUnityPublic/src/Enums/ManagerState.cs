/*
 * Lifecycle states with explicit values from 0 to 5, where Stopped is 0 and the default.
 */
namespace ProfileUnity.Public.Enums
{
    public enum ManagerState
    {
        Stopped = 0,
        Stopping = 1,
        Started = 2,
        Starting = 3,
        RetryStarting = 4,
        Aborted = 5,
        // Names the managers use for the same states.
        STOPPED = Stopped, NOT_STARTED = Stopped, Idle = Stopped,
        STOP_PENDING = Stopping, Aborting = Stopping,
        STARTED = Started, Running = Started, Loaded = Started,
        START_PENDING = Starting, Restarting = Starting,
        Retrying = RetryStarting,
        /// <summary>
        /// Aliases compare equal to their targets, so Error == Aborted and both are 5, and turning
        /// 5 into text may give either name.
        /// </summary>
        Error = Aborted
    }
}
