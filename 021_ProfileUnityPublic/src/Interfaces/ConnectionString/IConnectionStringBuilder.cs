/*
 * Builds a connection string from typed parameters, parses one back into parameters, verifies one,
 * and derives a SafeConnectionString form of one.
 */
namespace ProfileUnity.Public.Interfaces.ConnectionString
{
    public interface IConnectionStringBuilder<TConnectionStringParams> where TConnectionStringParams : IConnectionStringParams
    {
        string BuildConnectionString(TConnectionStringParams parameters);
        TConnectionStringParams GetConnectionStringParams(string connectionString = null);
        string SafeConnectionString(string connectionString);
        void VerifyConnectionString(string connectionString);
    }
}
