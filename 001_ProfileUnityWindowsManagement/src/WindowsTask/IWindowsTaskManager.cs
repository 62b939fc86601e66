namespace ProfileUnity.WindowsManagement.WindowsTask
{
    /// <summary>
    /// Scheduled tasks of the machine. Bound by the host and the backup tool; no caller uses a
    /// member yet.
    /// </summary>
    public interface IWindowsTaskManager
    {
    }
}
