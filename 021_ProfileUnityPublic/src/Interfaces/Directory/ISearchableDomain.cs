/*
 * Domain name with a settable Disabled flag.
 */
namespace ProfileUnity.Public.Interfaces.Directory
{
    public interface ISearchableDomain
    {
        string Name { get; set; }
        bool Disabled { get; set; }
    }
}
