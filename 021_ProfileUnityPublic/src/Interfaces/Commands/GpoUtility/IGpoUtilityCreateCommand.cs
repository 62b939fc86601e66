/*
 * Create step whose WithDisplayName returns this type, so further calls chain.
 */
namespace ProfileUnity.Public.Interfaces.Commands.GpoUtility
{
    public interface IGpoUtilityCreateCommand : IGpoUtilityGeneralCommand, ICommand
    {
        IGpoUtilityCreateCommand WithDisplayName(string gpoDisplayName);
    }
}
