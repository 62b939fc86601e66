/*
 * Import step whose WithDir and WithId both return this type, so they chain.
 */
namespace ProfileUnity.Public.Interfaces.Commands.GpoUtility
{
    public interface IGpoUtilityImportCommand : IGpoUtilityGeneralCommand, ICommand
    {
        IGpoUtilityImportCommand WithDir(string dir);
        IGpoUtilityImportCommand WithId(string gpoId);
    }
}
