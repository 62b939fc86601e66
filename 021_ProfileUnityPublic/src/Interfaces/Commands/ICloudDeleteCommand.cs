/*
 * Fluent cloud command whose File and Download methods return the command itself for chaining.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface ICloudDeleteCommand : ICloudToolCommand, ICommand
    {
        ICloudDeleteCommand File(string name);

        ICloudDeleteCommand Download();
    }
}
