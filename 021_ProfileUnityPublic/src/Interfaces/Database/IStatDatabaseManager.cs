namespace ProfileUnity.Public.Interfaces.Database
{
    /// <summary>
    /// The stats database ("ProfileUnityDotNetStats").
    /// </summary>
    public interface IStatDatabaseManager : IMongoDatabaseManager
    {
    }
}
