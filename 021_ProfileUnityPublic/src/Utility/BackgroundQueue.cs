namespace ProfileUnity.Public.Utility;

/// <summary>
/// A queue of tasks which will have the currently running task continue to execute until all tasks are complete.
/// Running tasks must have a reference to this queue object, preferably a property or field of a single instance class.
/// </summary>
/// <remarks>
/// This is ideal for tasks related to changes to a session. By sharing the same queue, these tasks will be performed synchronously.
/// </remarks>
public class BackgroundQueue
{
    /// <summary>
    /// Queue a task and the tasks which are currently running will be continued.
    /// </summary>
    public Task QueueTask(Action action)
    {
        lock (_key)
        {
            // Each new task is chained onto the previous one, so actions run one at a time in
            // queue order.
            _previousTask = _previousTask.ContinueWith(
                t => action(),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);

            return _previousTask;
        }
    }

    /// <summary>
    /// Queue a task and the tasks which are currently running will be continued.
    /// </summary>
    public Task<T> QueueTask<T>(Func<T> work)
    {
        // The lock makes chaining and replacing the tail one step; without it two callers could
        // both continue the same task and run in parallel.
        lock (_key)
        {
            var task = _previousTask.ContinueWith(
                t => work.Invoke(),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);

            _previousTask = task;
            return task;
        }
    }

    /// <summary>
    /// Starts from a completed task so the first queued action runs at once.
    /// </summary>
    private Task _previousTask = Task.FromResult(true);
    private readonly object _key = new();
}
