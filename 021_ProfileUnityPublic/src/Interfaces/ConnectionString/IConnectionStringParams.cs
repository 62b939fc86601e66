/*
 * Shared connection parameters: a server list plus a username and password.
 */
namespace ProfileUnity.Public.Interfaces.ConnectionString
{
    public interface IConnectionStringParams
    {
        string[] Servers { get; set; }
        string Username { get; set; }
        string Password { get; set; }
    }
}
