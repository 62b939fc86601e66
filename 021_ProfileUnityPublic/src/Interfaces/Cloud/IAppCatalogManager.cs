/*
 * A single operation that updates app catalog entries and reports the outcome as a bool.
 */
namespace ProfileUnity.Public.Interfaces.Cloud
{
    public interface IAppCatalogManager
    {
        bool UpdateCatalogEntries();
    }
}
