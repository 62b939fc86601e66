namespace ProfileUnity.Public.Interfaces.Directory
{
    /// <summary>
    /// Directory organizational unit.
    /// </summary>
    public interface IOu : IDirectoryObject
    {
    }
}
