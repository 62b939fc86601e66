/*
 * Enables an optional Windows feature on the running system with two dism runs: the first reads
 * the feature's state and the second enables it without a restart. The state is taken from the
 * first run's output with a regular expression. A feature whose state begins with "Enable" is
 * refused, and each failure of either run is wrapped in an exception that names the feature.
 */
using System;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.WindowsFeature
{
    /// <summary>
    /// Reads and enables optional features of the running Windows through dism.
    /// </summary>
    public class WindowsFeatureManager : IFeatureManager
    {
        /// <summary>
        /// dism /Get-FeatureInfo prints the state as "State : Enabled", "State : Disabled" or
        /// "State : Enable Pending".
        /// </summary>
        private static readonly Regex _stateRegex = new Regex(@"^\s*State\s*:\s*(?<state>.+?)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

        private readonly ICommandFactory _commandFactory;
        private readonly ILogManager _logManager;

        public WindowsFeatureManager(ICommandFactory commandFactory, ILogManager logManager)
        {
            _commandFactory = commandFactory;
            _logManager = logManager;
        }

        /// <summary>
        /// An enabled feature, or one already waiting for a restart to enable, raises
        /// FeatureAlreadyEnabledException.
        /// </summary>
        public void EnableFeature(string featureName)
        {
            var state = GetFeatureState(featureName);
            _logManager.Debug("Feature {0} is {1}.", featureName, state);
            // Example: "Enabled" and "Enable Pending" both start with Enable and throw, while
            // "Disabled" goes on to the enable step.
            if (state.StartsWith("Enable", StringComparison.OrdinalIgnoreCase))
                throw new FeatureAlreadyEnabledException(featureName);

            try
            {
                _logManager.Info("Enabling feature {0}.", featureName);
                // Only a run that throws counts as failure; the output of this run is not
                // inspected.
                _commandFactory.CreateDismCommand()
                    .WithArguments(DismArgument.Online | DismArgument.EnableFeature | DismArgument.Quiet | DismArgument.Norestart)
                    .WithFeatureName(featureName)
                    .ExpectOutput()
                    .Run();
            }
            catch (Exception e)
            {
                // Any failure, whatever its type, becomes an EnableFeatureException that keeps the
                // original as its inner exception.
                throw new EnableFeatureException(featureName, e);
            }
        }

        private string GetFeatureState(string featureName)
        {
            try
            {
                var output = _commandFactory.CreateDismCommand()
                    .WithArguments(DismArgument.Online | DismArgument.GetFeatureinfo)
                    .WithFeatureName(featureName)
                    .ExpectOutput()
                    .Run();
                // Multiline lets ^ and $ match at each line, so the first line of the form "State
                // : value" is used; the lazy group and the trailing \s* drop spaces and a trailing
                // carriage return.
                var match = _stateRegex.Match(output);
                if (!match.Success)
                    throw new CouldNotMatchRegexPatternException(_stateRegex.ToString(), output);
                return match.Groups["state"].Value;
            }
            catch (Exception e)
            {
                // This catch also wraps the CouldNotMatchRegexPatternException thrown just above,
                // so callers see a single exception type for every state failure.
                throw new CouldNotGetFeatureStateException(featureName, e);
            }
        }
    }
}
