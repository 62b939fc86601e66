namespace ProfileUnity.Public.Interfaces.Directory
{
    /// <summary>
    /// Directory group.
    /// </summary>
    public interface IGroup : IDirectoryObject
    {
    }
}
