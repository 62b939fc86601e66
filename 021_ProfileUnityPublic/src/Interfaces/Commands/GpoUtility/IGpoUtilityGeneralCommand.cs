/*
 * WithDebug returns only this general type, so call operation-specific setters before it.
 */
namespace ProfileUnity.Public.Interfaces.Commands.GpoUtility
{
    public interface IGpoUtilityGeneralCommand : ICommand
    {
        IGpoUtilityGeneralCommand WithDebug(string debugLevel, string logPath);
    }
}
