/*
 * Delete step; WithId returns this type, so calls keep chaining.
 */
namespace ProfileUnity.Public.Interfaces.Commands.GpoUtility
{
    public interface IGpoUtilityDeleteCommand : IGpoUtilityGeneralCommand, ICommand
    {
        IGpoUtilityDeleteCommand WithId(string gpoId);
    }
}
