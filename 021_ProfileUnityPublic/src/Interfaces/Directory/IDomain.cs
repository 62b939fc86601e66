/*
 * Read-only domain name plus a flag for the current domain.
 */
namespace ProfileUnity.Public.Interfaces.Directory
{
    public interface IDomain
    {
        string Name { get; }

        bool IsCurrent { get; }
    }
}
