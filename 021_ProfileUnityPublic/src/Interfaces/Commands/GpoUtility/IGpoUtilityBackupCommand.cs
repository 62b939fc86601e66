/*
 * Backup step whose WithDir and WithId return this same type, so the calls chain.
 */
namespace ProfileUnity.Public.Interfaces.Commands.GpoUtility
{
    public interface IGpoUtilityBackupCommand : IGpoUtilityGeneralCommand, ICommand
    {
        IGpoUtilityBackupCommand WithDir(string dir);
        IGpoUtilityBackupCommand WithId(string gpoId);
    }
}
