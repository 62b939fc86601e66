/*
 * Fluent description of a process launch: setters fix the arguments, environment, timeout, verb,
 * working directory and run-as identity, Run returns a string, and callers must dispose it through
 * IDisposable. The base setters return ICommand, so a derived command's own setters have to be
 * called before them.
 */
using ProfileUnity.Public.Enums;
using System.Security;
using ProfileUnity.Public.Interfaces.Security.Impersonation;

namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface ICommand : IDisposable
    {
        string Filename { get; }

        ICommand Asynchronous();

        ICommand ExpectOutput(LogLevel outputLogLevel = LogLevel.DEBUG);

        string Run();

        ICommand RunAs(string user, SecureString password, string domain);

        ICommand RunAs(IImpersonator impersonator);

        ICommand SetArguments(string arguments);

        ICommand SetEnvironmentVariable(string name, string value);

        ICommand SetTimeout(int timeout);

        ICommand SetVerb(string verb);

        ICommand SetWorkingDirectory(string workingDirectory);
    }
}
