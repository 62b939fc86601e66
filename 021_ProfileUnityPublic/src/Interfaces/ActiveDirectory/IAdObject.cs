/*
 * Common shape of an AD object, where only ObjectClass is settable.
 */
namespace ProfileUnity.Public.Interfaces.ActiveDirectory
{
    public interface IAdObject
    {
        string Name { get; }
        string ObjectCategory { get; }
        string ObjectClass { get; set; }
        string ObjectGuid { get; }
        string Path { get; }
        string Sid { get; }
    }
}
