/*
 * Not an ICommand itself; WithArgument yields the runnable ICommand.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IMsuPackageInstallCommand
    {
        ICommand WithArgument(MsuArgument msusArgument);
    }
}
