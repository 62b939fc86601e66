using System;
using System.Linq;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// dism.exe: the image to service (/Online) comes first, then the action and its options.
    /// </summary>
    internal class DismCommand : Command, IDismCommand
    {
        /// <summary>
        /// In the order they go on the command line.
        /// </summary>
        private static readonly (DismArgument Flag, string Option)[] _options =
        {
            (DismArgument.Online, "/Online"),
            (DismArgument.GetFeatures, "/Get-Features"),
            (DismArgument.GetPackages, "/Get-Packages"),
            (DismArgument.GetFeatureinfo, "/Get-FeatureInfo"),
            (DismArgument.EnableFeature, "/Enable-Feature"),
            (DismArgument.DisableFeature, "/Disable-Feature"),
            (DismArgument.Quiet, "/Quiet"),
            (DismArgument.Norestart, "/NoRestart")
        };

        public DismCommand(ILogManager logManager) : base(logManager)
        {
            SetCommand("dism.exe");
        }

        public IDismCommand WithArguments(DismArgument dismArguments)
        {
            // dism has no switch for a flag left over here.
            var unknown = _options.Aggregate(dismArguments, (rest, option) => rest & ~option.Flag);
            if (unknown != 0)
                throw new InvalidCommandArgumentException(Filename, unknown);
            foreach (var option in _options.Where(o => dismArguments.HasFlag(o.Flag)))
                Arguments.Append(option.Option + " ");
            return this;
        }

        public IDismCommand WithFeatureName(string featureName)
        {
            Arguments.Append($"/FeatureName:{featureName} ");
            return this;
        }

        /// <summary>
        /// dism reports failures on standard output as "Error: 0x...." followed by the reason.
        /// </summary>
        protected override void ParseOutputForException(string outputString, string errorString)
        {
            if (outputString.IsNotEmpty() && outputString.Split('\n').Any(line => line.TrimStart().StartsWith("Error:", StringComparison.OrdinalIgnoreCase)))
                throw new CommandErrorException(outputString);
            base.ParseOutputForException(outputString, errorString);
        }
    }
}
