/*
 * Declares how the host runs as a console application, with or without arguments.
 */
namespace ProfileUnity.Host.Service
{
    interface IConsoleService
    {
        void Run();
        void Run(string consoleArgs);
    }
}
