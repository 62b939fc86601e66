/*
 * SetDbConnectionString returns plain ICommand, so it ends this type's chain.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IFlexDiskServiceCommand : ICommand
    {
        ICommand SetDbConnectionString(string connectionString);
    }
}
