/*
 * Deploys a client tool to a remote path, either from supplied bytes or without them. It
 * authenticates with Windows credentials and a SecureString password, or with a CloudCredential.
 * The overloads without an overwrite flag leave that choice to the implementation.
 */
using System.Security;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.Interfaces.ClientTool
{
    public interface IClientToolManager
    {
        void Deploy(byte[] bytes, string remoteFullPath, string username, SecureString password, string domain);

        void Deploy(byte[] bytes, string remoteFullPath, string username, SecureString password, string domain, bool overwrite);

        void Deploy(string remotePath, string username, SecureString password, string domain);

        void Deploy(string remotePath, string username, SecureString password, string domain, bool overwrite);

        void Deploy(string path, CloudCredential cloudCredentials, bool overwriteFileOnDeployment);
    }
}
