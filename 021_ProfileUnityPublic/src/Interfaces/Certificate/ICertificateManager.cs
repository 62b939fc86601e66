/*
 * Contract for managing X.509 certificates: creating, adding, exporting, copying between stores,
 * removing and validating them, binding them to SSL ports, and handling the Mongo and licensing
 * certificates. Most members identify a certificate by a thumbprint string named certHash. The
 * Mongo members look certificates up through a MongoConfigFile instead.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Public.Interfaces.Certificate
{
    public interface ICertificateManager
    {
        X509Certificate2 GetMongoCurrentCertificate(MongoConfigFile mongoConfigFile);

        string CreateAndAddNewCertificateForMongo();

        byte[] ExportMongoCertificate(MongoConfigFile mongoConfigFile);

        string AddCertificate(byte[] certificate);

        void RepairCertificate(byte[] certificate, string password);

        void RepairCertificate(string certHash);

        X509Certificate2 GetCertificateByThumbprint(string certHash);

        /// <summary>
        /// Returns an array of byte arrays for the given MongoConfigFile, where
        /// ExportMongoCertificate returns a single byte array.
        /// </summary>
        byte[][] ExportMongoCertificates(MongoConfigFile mongoConfigFile);

        X509Certificate2[] GetMongoCertificates(MongoConfigFile mongoConfigFile);

        X509Certificate2 CurrentCertificate { get; }

        IEnumerable<byte[]> ExportLicensingCertificates(IEnumerable<LicenseServerContactAddress> licenseServers);

        /// <summary>
        /// This AddCertificate overload takes the password as a SecureString, while
        /// RepairCertificate takes its password as a plain string.
        /// </summary>
        string AddCertificate(byte[] certificate, System.Security.SecureString password);

        void AddSslCertificateToPort(string certHash, uint port);

        void CopyCertificate(string certHash, string srcStoreName, string dstStoreName);

        string CreateAndAddNewCertificate(string issuedTo);

        /// <summary>
        /// The ports are a params array, so callers can pass any number of ports, including none.
        /// </summary>
        void DeleteSslCertificateFromPorts(params uint[] ports);

        string FindSelfSignedCertificate(string storeName);

        string AttachToPreExistingSelfSignedCertifcate();

        string EnsureCertificateInstalled(bool forceOverWrite);

        X509Certificate2[] GetCertificates(string location, string name);

        bool IsCertificateBoundToPort(string certHash, uint port);

        bool IsCertificateInStore(string certHash);

        /// <summary>
        /// includeMyStoreRemoval defaults to false. As with every optional parameter, callers that
        /// go through this interface get the default written here.
        /// </summary>
        void RemoveCertificate(string certHash, bool includeMyStoreRemoval = false);

        void RemoveAllBrisaTecCertificates(bool removeLicensingCerts = false);

        void RemoveNonLocalNodeCertificates(MongoConfigFile mongoConfigFile, IEnumerable<string> nodeList);

        void RemoveStaleCertificates();

        void ResolvePort(string certHash, uint port);

        void ResolvePort(string certHash, bool forceRemoval, uint port);

        string ValidateClientCertificate(X509Certificate2 clientCert);

        bool IsCertificateValidAndTrusted(X509Certificate2 cert);

        bool IsCertificateValidAndTrusted(byte[] cert);
    }
}
