/*
 * Builds a pkgmgr.exe command line by appending /iu: and /uu: feature switches and flag switches
 * in call order, each followed by a space. Each builder returns the same instance for chaining.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// pkgmgr.exe: /iu: installs and /uu: uninstalls the named features.
    /// </summary>
    internal class PkgmgrCommand : Command, IPkgmgrCommand
    {
        public PkgmgrCommand(ILogManager logManager) : base(logManager)
        {
            SetCommand("pkgmgr.exe");
        }

        public IPkgmgrCommand InstallFeature(string featureName)
        {
            Arguments.Append($"/iu:{featureName} ");
            return this;
        }

        public IPkgmgrCommand UninstallFeature(string featureName)
        {
            Arguments.Append($"/uu:{featureName} ");
            return this;
        }

        public IPkgmgrCommand WithArguments(PkgmgrArgument pkgmgrArguments)
        {
            // Each enum value whose bits are all set in pkgmgrArguments is written as /name in
            // lower case. The switches follow the order Enum.GetValues returns, not the order the
            // caller combined them.
            foreach (PkgmgrArgument flag in Enum.GetValues(typeof(PkgmgrArgument)))
            {
                if ((pkgmgrArguments & flag) == flag)
                    Arguments.Append("/" + flag.ToString().ToLower() + " ");
            }
            return this;
        }
    }
}
