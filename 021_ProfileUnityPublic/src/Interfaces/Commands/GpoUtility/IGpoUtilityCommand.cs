/*
 * Each method starts a separately typed builder, so only that operation's own options can then be
 * chained.
 */
namespace ProfileUnity.Public.Interfaces.Commands.GpoUtility
{
    public interface IGpoUtilityCommand
    {
        IGpoUtilityBackupCommand Backup();

        IGpoUtilityCreateCommand Create();

        IGpoUtilityDeleteCommand Delete();

        IGpoUtilityImportCommand Import();

        IGpoUtilityLinkCommand Link();
    }
}
