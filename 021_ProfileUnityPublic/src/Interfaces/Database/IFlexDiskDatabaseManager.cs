namespace ProfileUnity.Public.Interfaces.Database
{
    /// <summary>
    /// The "flexdisk" database.
    /// </summary>
    public interface IFlexDiskDatabaseManager : IMongoDatabaseManager
    {
    }
}
