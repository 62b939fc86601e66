/*
 * Link step; WithId and WithOu return this type, so both chain before Run.
 */
namespace ProfileUnity.Public.Interfaces.Commands.GpoUtility
{
    public interface IGpoUtilityLinkCommand : IGpoUtilityGeneralCommand, ICommand
    {
        IGpoUtilityLinkCommand WithId(string gpoId);
        IGpoUtilityLinkCommand WithOu(string ou);
    }
}
