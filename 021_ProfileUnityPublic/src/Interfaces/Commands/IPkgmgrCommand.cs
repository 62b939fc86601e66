/*
 * The install, uninstall and argument setters all return this type, so they chain before Run.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IPkgmgrCommand : ICommand
    {
        IPkgmgrCommand InstallFeature(string featureName);

        IPkgmgrCommand UninstallFeature(string featureName);

        IPkgmgrCommand WithArguments(PkgmgrArgument pkgmgrArguments);
    }
}
