using System.IO;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// rabbitmq-service.bat from the RabbitMQ Server installation: installs, removes, starts or
    /// stops the broker's Windows service.
    /// </summary>
    internal class RabbitmqServiceCommand : Command, IRabbitmqServiceCommand
    {
        /// <summary>
        /// Static, so the executable search runs once per process unless a search is asked for.
        /// </summary>
        private static string _file;

        public RabbitmqServiceCommand(ILogManager logManager, bool searchForFile = false) : base(logManager)
        {
            if (_file.IsEmpty() || searchForFile)
                _file = SearchForCommand("rabbitmq-service.bat", Path.Combine(ProgramFiles, "RabbitMQ Server"));
            SetCommand(_file);
        }

        public ICommand Install() => SetArguments("install ");

        public ICommand Remove() => SetArguments("remove ");

        public ICommand Start() => SetArguments("start ");

        public ICommand Stop() => SetArguments("stop ");
    }
}
