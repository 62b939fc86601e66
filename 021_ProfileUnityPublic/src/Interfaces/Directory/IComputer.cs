namespace ProfileUnity.Public.Interfaces.Directory
{
    /// <summary>
    /// Directory computer.
    /// </summary>
    public interface IComputer : IDirectoryObject
    {
    }
}
