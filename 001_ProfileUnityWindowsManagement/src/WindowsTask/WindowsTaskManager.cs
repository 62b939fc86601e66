/*
 * An empty implementation of the scheduled-task interface, which declares no members.
 */
namespace ProfileUnity.WindowsManagement.WindowsTask
{
    public class WindowsTaskManager : IWindowsTaskManager
    {
    }
}
