/*
 * Each action returns the base ICommand, ready to run.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IRabbitmqServiceCommand : ICommand
    {
        ICommand Install();

        ICommand Remove();

        ICommand Start();

        ICommand Stop();
    }
}
