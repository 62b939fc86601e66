/*
 * Both setters return this type, so the arguments and the feature name chain before Run.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IDismCommand : ICommand
    {
        IDismCommand WithArguments(DismArgument dismArguments);

        IDismCommand WithFeatureName(string featureName);
    }
}
