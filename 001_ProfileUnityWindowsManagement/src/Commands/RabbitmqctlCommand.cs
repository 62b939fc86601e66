using System.IO;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// rabbitmqctl.bat from the RabbitMQ Server installation; nodes are named rabbit@host.
    /// </summary>
    internal class RabbitmqctlCommand : Command, IRabbitmqctlCommand
    {
        /// <summary>
        /// Static, so the executable search runs once per process unless a search is asked for.
        /// </summary>
        private static string _file;

        public RabbitmqctlCommand(ILogManager logManager, bool searchForFile = false) : base(logManager)
        {
            if (_file.IsEmpty() || searchForFile)
                _file = SearchForCommand("rabbitmqctl.bat", Path.Combine(ProgramFiles, "RabbitMQ Server"));
            SetCommand(_file);
        }

        private static string Node(string node) => node.Contains('@') ? node : "rabbit@" + node;

        private ICommand Append(string arguments)
        {
            Arguments.Append(arguments + " ");
            return this;
        }

        public ICommand AddUser(string username, string password) => Append($"add_user {QuoteArgument(username)} {QuoteArgument(password)}");

        public ICommand JoinToClusterAsDisk(string node) => Append($"join_cluster {Node(node)}");

        public ICommand JoinToClusterAsRam(string node) => Append($"join_cluster --ram {Node(node)}");

        public ICommand RemoveClusterNode(string node, bool offline = false) => Append($"forget_cluster_node {(offline ? "--offline " : "")}{Node(node)}");

        public ICommand Reset() => Append("reset");

        public ICommand SetPermissions(string vhostpath, string username, string conf, string write, string read) =>
            Append($"set_permissions -p {QuoteArgument(vhostpath)} {QuoteArgument(username)} {QuoteArgument(conf)} {QuoteArgument(write)} {QuoteArgument(read)}");

        public ICommand SetUserTags(string username, string userTags) => Append($"set_user_tags {QuoteArgument(username)} {userTags}");

        public ICommand StartApp() => Append("start_app");

        public ICommand ClusterStatus() => Append("cluster_status");

        public ICommand Status() => Append("status");

        public ICommand StopApp() => Append("stop_app");

        public ICommand Environment() => Append("environment");

        protected override string MaskedArguments =>
            Regex.Replace(base.MaskedArguments, @"^(add_user ""(?:[^""\\]|\\.)*"" )(""(?:[^""\\]|\\.)*"")", "$1\"<masked_pwd>\"");
    }
}
