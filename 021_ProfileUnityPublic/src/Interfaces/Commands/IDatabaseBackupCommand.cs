/*
 * Backup command whose path, credential and cloud-credential setters return this type, so they
 * chain before Run.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IDatabaseBackupCommand : ICommand
    {
        IDatabaseBackupCommand SetBackupPath(string path);

        IDatabaseBackupCommand SetCredentials(string username, string password);

        IDatabaseBackupCommand SetCloudCredentials(string cloudCredentialId);
    }
}
