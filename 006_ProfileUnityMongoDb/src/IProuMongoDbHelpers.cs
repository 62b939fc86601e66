using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Utility;
using System.Security;

namespace ProfileUnity.Mongo.Db
{
    /// <summary>
    /// A newer set of helper calls that will be called in with ProuItUp.
    /// </summary>
    public interface IProuMongoDbHelpers
    {
        /// <summary>
        /// Takes a password as SecureString so it is not held as a plain string.
        /// </summary>
        EncryptionConfiguration UpdateConfigurationCertification(byte[] importedHash, SecureString password);
        MongoConfigFile GetConfigFile();
        void ImportLicenseCertificate(byte[] newCertificate, SecureString password);
        /// <summary>
        /// Version of the data model currently stored in the database.
        /// </summary>
        Version DatabaseVersion { get; }
    }
}
