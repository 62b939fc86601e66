namespace ProfileUnity.Public.Enums;

/// <summary>
/// Database systems.
/// </summary>
public enum DatabaseType
{
    /// <summary>
    /// Unknown is 0, so a default or unset value reads as Unknown.
    /// </summary>
    Unknown,
    Sqlite,
    SqlServer,
    MySql,
    PostgreSql
}
