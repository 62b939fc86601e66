/*
 * Read-only fields of a legacy license, all exposed as strings, including expiration, type, count
 * and product key.
 */
namespace ProfileUnity.Public.Interfaces.License
{
    public interface ILegacyLicense
    {
        string Expiration { get; }
        string Version { get; }
        string Type { get; }
        string Count { get; }
        string Organization { get; }
        string ProductKey { get; }
        string Group { get; }
    }
}
