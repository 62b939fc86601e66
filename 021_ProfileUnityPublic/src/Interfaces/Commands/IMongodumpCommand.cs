/*
 * Every setter returns this type, so the address, integer port, database, credentials, auth
 * database and output directory chain before Run.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IMongodumpCommand : ICommand
    {
        IMongodumpCommand Address(string address);

        IMongodumpCommand AuthenticationDb(string authDb);

        IMongodumpCommand Database(string database);

        IMongodumpCommand MongoPassword(string password);

        IMongodumpCommand MongoUsername(string username);

        IMongodumpCommand OutputDirectory(string outputDirectory);

        IMongodumpCommand Port(int port);
    }
}
