/*
 * Common directory entry fields; all are read-only except ObjectClass, which callers can set.
 */
namespace ProfileUnity.Public.Interfaces.Directory
{
    public interface IDirectoryObject
    {
        string Name { get; }

        string ObjectCategory { get; }

        string ObjectClass { get; set; }

        string ObjectGuid { get; }

        string Path { get; }

        string Sid { get; }
    }
}
