namespace ProfileUnity.Public.Interfaces.Commands
{
    /// <summary>
    /// Builder for a mongod (database server) run.
    /// </summary>
    public interface IMongoDCommand : ICommand
    {
        /// <summary>
        /// Registers mongod with the given config file as a Windows service; parameters are
        /// optional --setParameter values.
        /// </summary>
        ICommand Install(string mongoDConfig, string parameters = null);

        ICommand Version();
    }
}
