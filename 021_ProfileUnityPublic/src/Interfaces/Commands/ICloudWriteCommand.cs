/*
 * Sets the directory, file, overwrite flag, upload and content of a cloud write; every setter
 * returns this type, so the calls chain.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface ICloudWriteCommand : ICloudToolCommand, ICommand
    {
        ICloudWriteCommand Directory(string name);

        ICloudWriteCommand File(string name);

        ICloudWriteCommand Overwrite(bool overwrite);
        ICloudWriteCommand Upload(string upload);
        ICloudWriteCommand WithContent(string content);
    }
}
