/*
 * Cloud read command whose File and Download methods return it, so chained calls keep this type.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface ICloudReadCommand : ICloudToolCommand, ICommand
    {
        ICloudReadCommand File(string name);

        ICloudReadCommand Download();
    }
}
