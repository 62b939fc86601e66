/*
 * Each method takes a service name and returns the base ICommand, so a single call picks one
 * service-control action.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IScCommand : ICommand
    {
        ICommand Delete(string serviceName);

        ICommand Create(string serviceName, string displayName, string binPath);

        ICommand SetDescription(string serviceName, string description);

        /// <summary>
        /// resetFailInSeconds is a long count of seconds, and actions is passed as a string.
        /// </summary>
        ICommand SetFailure(string serviceName, long resetFailInSeconds, string actions);

        ICommand Start(string serviceName);

        ICommand Stop(string serviceName);

        ICommand ConfigStartMode_Disabled(string serviceName);

        ICommand ConfigStartMode_AutomaticDelayed(string serviceName);

        ICommand QueryService(string serviceName);
    }
}
