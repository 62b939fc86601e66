/*
 * Holds a SAML login's username and an optionally attached directory user. The username is stored
 * exactly as passed, and GetUserPrincipalName returns it unchanged, with no domain parsing or
 * appending.
 */
using System.Security;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Security.Credentials;

namespace ProfileUnity.Public.Entities.Credentials;

public class SamlCredentials : ISamlCredentials
{
	public SamlCredentials(string username)
    {
        Username = username;
    }

    #region ISamlCredentials

    public SecureString Password { get; }
    public string Username { get; }

    public void SetUserTag(IUser user)
    {
        UserTag = user;
    }

    public IUser UserTag { get; private set; }

    public string GetUserPrincipalName()
    {
        return Username;
    }

    #endregion
}
