/*
 * Each method returns the base ICommand, so a single call selects one rabbitmqctl action and ends
 * this chain. RemoveClusterNode's offline flag defaults to false.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IRabbitmqctlCommand : ICommand
    {
        ICommand AddUser(string username, string password);

        ICommand JoinToClusterAsDisk(string node);

        ICommand JoinToClusterAsRam(string node);

        ICommand RemoveClusterNode(string node, bool offline = false);

        ICommand Reset();

        /// <summary>
        /// The arguments are the vhost path, the user, and then the configure, write and read
        /// values, in that order.
        /// </summary>
        ICommand SetPermissions(string vhostpath, string username, string conf, string write, string read);

        ICommand SetUserTags(string username, string userTags);

        ICommand StartApp();

        ICommand ClusterStatus();

        ICommand Status();

        ICommand StopApp();

        ICommand Environment();
    }
}
