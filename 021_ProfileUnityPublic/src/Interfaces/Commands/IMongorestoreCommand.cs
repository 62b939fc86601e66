/*
 * Every method returns this type. NsInclude and Drop take no values, while the others set the
 * address, integer port, database, credentials, auth database and input directory.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IMongorestoreCommand : ICommand
    {
        IMongorestoreCommand Address(string address);

        IMongorestoreCommand AuthenticationDb(string authDb);

        IMongorestoreCommand Database(string database);

        IMongorestoreCommand NsInclude();

        IMongorestoreCommand Drop();

        IMongorestoreCommand InputDirectory(string inputDirectory);

        IMongorestoreCommand MongoPassword(string password);

        IMongorestoreCommand MongoUsername(string username);

        IMongorestoreCommand Port(int port);
    }
}
