/*
 * Fluent command: WithThumbprint and WithStore return the command so calls can be chained.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface ICertUtilCommand : ICommand
    {
        ICertUtilCommand WithThumbprint(string thumbPrint);

        ICertUtilCommand WithStore(string storeName);
    }
}
