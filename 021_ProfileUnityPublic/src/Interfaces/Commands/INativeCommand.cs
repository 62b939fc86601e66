/*
 * UseDotNetProcess takes a flag and returns the base ICommand.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface INativeCommand : ICommand
    {
        ICommand UseDotNetProcess(bool useDotNetProcess);
    }
}
