using ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Installer.CustomActions.Commands
{
    /// <summary>
    /// The class used when calling the Service Management command.
    /// </summary>
    internal class ScCommand : Command, IScCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ScCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        public ScCommand(MsiSession session) : base(session)
        {
            // Unlike the other commands, no search or cache happens here; the bare name is passed
            // on as is.
            SetCommand("sc.exe");
        }

        /// <summary>
        /// Deletes the specified service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>A <see cref="ICommand"/> object with the result.</returns>
        public ICommand Delete(string serviceName)
        {
            // Each method writes one complete sc sub-command with no trailing space, so only one
            // of them should be used per instance.
            Arguments.Append(Utility.F("delete {0}", serviceName));
            return this;
        }

        /// <summary>
        /// Creates the specified service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="displayName">The name to use as the display name of the service.</param>
        /// <param name="binPath">A "hard" path of where to find the binary represented by this service.</param>
        /// <returns>A <see cref="ICommand"/> object with the result.</returns>
        public ICommand Create(string serviceName, string displayName, string binPath)
        {
            // sc needs a space after each "=" and none before it, for example create Svc
            // displayname= "My Svc" binpath= "C:\svc.exe" start= auto. binPath gets one pair of
            // quotes, so any quotes inside it must already be escaped.
            Arguments.Append(Utility.F("create {0} displayname= \"{1}\" binpath= \"{2}\" start= auto", serviceName,
                displayName, binPath));
            return this;
        }

        /// <summary>
        /// Sets the description of the specified service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="description">The description.</param>
        /// <returns>A <see cref="ICommand"/> object with the result.</returns>
        public ICommand SetDescription(string serviceName, string description)
        {
            // The description is quoted so that spaces stay one argument; the service name is not
            // quoted.
            Arguments.Append(Utility.F("description {0} \"{1}\"", serviceName, description));
            return this;
        }

        /// <summary>
        /// Sets the failure behavior of the specified service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="resetFailInSeconds">The time, in seconds, after which to reset the failure count to zero if there are no failures.</param>
        /// <param name="actions">A pipe-delimited list of actions.
        ///  Acceptable values are:
        ///  - \"restart/[delay in ms]\"
        ///  - \"reboot/[delay in ms]\"
        ///  - \"run/[delay in ms]\"
        /// </param>
        /// <returns>A <see cref="ICommand"/> object with the result.</returns>
        public ICommand SetFailure(string serviceName, long resetFailInSeconds, string actions)
        {
            // actions is passed through unchanged. sc expects type/delay pairs joined by '/', for
            // example reset= "86400" actions= "restart/60000/restart/60000".
            Arguments.Append(Utility.F("failure {0} reset= \"{1}\" actions= \"{2}\"", serviceName, resetFailInSeconds,
                actions));
            return this;
        }

        public ICommand Start(string serviceName)
        {
            Arguments.Append(Utility.F("start {0}", serviceName));
            return this;
        }

        public ICommand Stop(string serviceName)
        {
            Arguments.Append(Utility.F("stop {0}", serviceName));
            return this;
        }

        public ICommand ConfigStartMode_Disabled(string serviceName)
        {
            Arguments.Append(Utility.F("config {0} start= disabled", serviceName));
            return this;
        }

        public ICommand ConfigStartMode_AutomaticDelayed(string serviceName)
        {
            Arguments.Append(Utility.F("config {0} start= delayed-auto", serviceName));
            return this;
        }

        public ICommand QueryService(string serviceName)
        {
            Arguments.Append(Utility.F("query {0}", serviceName));
            return this;
        }

        /// <summary>
        /// Sets the command line the service runs; binPath is passed on as given, so its quotes must
        /// already be escaped for sc.
        /// </summary>
        public ICommand ConfigureBinPath(string serviceName, string binPath)
        {
            Arguments.Append(Utility.F("config {0} binPath= \"{1}\"", serviceName, binPath));
            return this;
        }
    }
}
