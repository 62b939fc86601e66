/*
 * LnkFullPath returns this type, so the path setter chains before Run.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface ILnkReadCommand : ICommand
    {
        ILnkReadCommand LnkFullPath(string fullPath);
    }
}
