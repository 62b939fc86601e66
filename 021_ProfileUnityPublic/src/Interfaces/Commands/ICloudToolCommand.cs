/*
 * SetDebug returns ICloudToolCommand, so chaining after it loses derived methods such as File.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface ICloudToolCommand : ICommand
    {
        ICloudToolCommand SetDebug();
    }
}
