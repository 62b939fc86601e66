/*
 * Carries the command-line settings for one backup run; LoadDatabaseBackupArgs fills it and Main
 * hands it to the backup command.
 */
namespace ProfileUnity.DatabaseBackup
{
    public class DatabaseBackup
    {
        public string Path { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string CloudId { get; set; }
        public string CloudCredential { get; set; }
    }
}
