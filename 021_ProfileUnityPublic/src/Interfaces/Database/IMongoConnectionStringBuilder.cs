/*
 * Mongo connection string builder that adds an SSL flag and a check of a connection string against
 * supplied client certificates.
 */
using ProfileUnity.Public.Interfaces.ConnectionString;
using System.Security.Cryptography.X509Certificates;

namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IMongoConnectionStringBuilder : IConnectionStringBuilder<IMongoConnectionStringParams>
    {
        bool UseSsl { get; set; }

        void VerifyConnectionString(string connectionString, X509Certificate[] clientCertificates);
    }
}
