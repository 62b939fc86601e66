/*
 * Fluent options for a SQL-to-Mongo migration command; each option returns the command, so calls
 * chain.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IMongoMigrateCommand : ICommand
    {
        IMongoMigrateCommand ExportFrom(string sqlConnectionString = "");
        IMongoMigrateCommand ImportTo(string mongoConnectionString = "");
        IMongoMigrateCommand Log(string logLevel = "debug");
        IMongoMigrateCommand NoPrompt();
        IMongoMigrateCommand Merge();
    }
}
