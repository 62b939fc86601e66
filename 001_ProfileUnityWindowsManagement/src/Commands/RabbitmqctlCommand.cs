/*
 * Builds rabbitmqctl.bat command lines for user, permission, cluster and application control. The
 * batch file's path is found once and kept in a static field shared by all instances, so later
 * instances reuse it unless searchForFile forces a new search. Each method supplies one
 * subcommand's text through SetArguments, and MaskedArguments hides the add_user password in the
 * masked form of the arguments.
 */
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

        /// <summary>
        /// A bare host name gets the default node prefix, so "mq01" becomes "rabbit@mq01".
        /// "rabbit@mq01" and "other@mq01" pass through unchanged.
        /// </summary>
        private static string Node(string node) => node.Contains('@') ? node : "rabbit@" + node;

        public ICommand AddUser(string username, string password) => SetArguments($"add_user {QuoteArgument(username)} {QuoteArgument(password)} ");

        public ICommand JoinToClusterAsDisk(string node) => SetArguments($"join_cluster {Node(node)} ");

        public ICommand JoinToClusterAsRam(string node) => SetArguments($"join_cluster --ram {Node(node)} ");

        public ICommand RemoveClusterNode(string node, bool offline = false) => SetArguments($"forget_cluster_node {(offline ? "--offline " : "")}{Node(node)} ");

        public ICommand Reset() => SetArguments("reset ");

        public ICommand SetPermissions(string vhostpath, string username, string conf, string write, string read) =>
            SetArguments($"set_permissions -p {QuoteArgument(vhostpath)} {QuoteArgument(username)} {QuoteArgument(conf)} {QuoteArgument(write)} {QuoteArgument(read)} ");

        /// <summary>
        /// userTags is not quoted. Several tags separated by spaces, such as "administrator
        /// monitoring", therefore reach rabbitmqctl as separate words.
        /// </summary>
        public ICommand SetUserTags(string username, string userTags) => SetArguments($"set_user_tags {QuoteArgument(username)} {userTags} ");

        public ICommand StartApp() => SetArguments("start_app ");

        public ICommand ClusterStatus() => SetArguments("cluster_status ");

        public ICommand Status() => SetArguments("status ");

        public ICommand StopApp() => SetArguments("stop_app ");

        public ICommand Environment() => SetArguments("environment ");

        /// <summary>
        /// Replaces only the second quoted token after a leading add_user, so add_user "bob" "p\"w"
        /// becomes add_user "bob" "&lt;masked_pwd&gt;". Any other subcommand is returned as the
        /// base gives it.
        /// </summary>
        protected override string MaskedArguments =>
            Regex.Replace(base.MaskedArguments, @"^(add_user ""(?:[^""\\]|\\.)*"" )(""(?:[^""\\]|\\.)*"")", "$1\"<masked_pwd>\"");
    }
}
