/*
 * Every setter returns this type, so the database, credentials, auth database, TLS flag with its
 * thumbprint and the script to evaluate can be chained in one expression before Run.
 */
namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface IMongoCommand : ICommand
    {
        IMongoCommand AuthenticationDb(string authDb);

        IMongoCommand Evaluate(string evaluate);

        IMongoCommand EvaluateFromStdin(string script);

        IMongoCommand MongoPassword(string password);

        IMongoCommand MongoUsername(string username);

        IMongoCommand Use(string databaseName);

        IMongoCommand UseTls(bool enable, string thumbPrint);
    }
}
