using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// Runs any program by name; the caller supplies the whole argument list.
    /// </summary>
    internal class CustomCommand : Command
    {
        public CustomCommand(ILogManager logManager, string filename) : base(logManager)
        {
            SetCommand(filename);
        }
    }
}
