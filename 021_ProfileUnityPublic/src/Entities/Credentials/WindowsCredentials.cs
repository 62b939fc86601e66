using System;
using System.Security;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Utility;


namespace ProfileUnity.Public.Entities.Credentials;

/// <summary>
/// The username and domain are fixed at construction. Only the user tag can change afterwards.
/// </summary>
public class WindowsCredentials : IWindowsCredentials
{
    private readonly string _domain;
    private readonly string _username;

    /// <summary>
    /// Create a new instance of Windows Credential.  This is what it means exactly to be a Windows Credential:
    /// 1) A username
    /// 2) A password
    /// 3) A domain to authenticate against.
    /// That's all that this object holds.  However, we can add an optional user object to it so that it doesn't
    /// need to go get that user the first time it has one.  The whole point of this thing is to provide methods
    /// that can perform operations as a particular Windows user with a particular password, and if we already
    /// have the user object, then we don't have to go look it up again.
    ///
    /// By design, parsing the username will yield the domain.  This object doesn't support having an arbitrary
    /// domain passed that conflicts with the parsing.  If you have a copy of this object that uses username@domain
    /// and another spot else that uses domain\username, you'll need to create one of these objects for each
    /// representation of the username.  This enables us to clearly identify when we need to reparse the credentials,
    /// at which point we create another credentials object or set the user.
    /// </summary>
    public WindowsCredentials(string username, SecureString password, string domain = "")
    {
        if (domain.IsEmpty())
        {
            // Parsing also sets UsePreWindows2000Username as a side effect. A null or empty
            // username throws ArgumentNullException here.
            ParseDomainAndUser(username, out _username, out domain);
        }
        else
        {
            // With an explicit domain the username is stored as given, and no parsing happens.
            _username = username;
        }
        // Falls back to the machine's domain when neither the argument nor the parse supplied one.
        _domain = domain.IsEmpty() ? EnvironmentUtility.DomainName : domain;
        Password = password;
    }

    #region IWindowsCredentials

    /// <summary>
    /// Add a flag to use the pre-windows 2000 (aka, the domain\username that we know and love)
    /// </summary>
    public bool UsePreWindows2000Username { get; set; }

    #region IUserDirectoryCredentials

    public void SetUserTag(IUser user)
    {
        UserTag = user;
    }

    public IUser UserTag { get; private set; }

    /// <summary>
    /// A tagged user's domain wins over the domain that was parsed. The fallback only applies when
    /// the tag or its Domain is null.
    /// </summary>
    public string Domain => UserTag?.Domain ?? _domain;

    /// <summary>
    /// Hydrate the username and domain from within the username.  The use of "username" or "username@domain" or "domain\username"
    /// are great fun during migrations.
    /// </summary>
    public void ParseDomainAndUser(string stringToParse, out string username, out string domain)
    {
        // Both outs are set before throwing because C# requires out parameters to be assigned on
        // every path.
        if ( stringToParse.IsEmpty() )
        {
            username = null;
            domain = null;
            throw new ArgumentNullException(nameof(stringToParse), "User cannot be null or blank.");
        }

        username = stringToParse.Trim();
        UsePreWindows2000Username = LdapUtility.ParseDomainAndUser(username, out username, out domain);
        if ( domain.IsEmpty() )
        {
            domain = EnvironmentUtility.DomainName;
        }
    }

    public string GetUserPrincipalName()
    {
        // A name that contains "@" is taken to be a UPN already and is returned untouched.
        if ( Username.Contains("@") )
        {
            return Username;
        }
        
        // Not all directories use a .com.  This is the best we can assume.
        if ( !Username.Contains(@"\") )
        {
            return "{0}@{1}".F(Username, Domain);
        }

        // Splits at the first backslash. "CORP\bob" becomes "bob@CORP", using the NetBIOS name
        // rather than a DNS suffix.
        var slashIndex = Username.IndexOf( @"\", StringComparison.Ordinal );
        var user = Username.Substring( slashIndex + 1);
        var domain = Username.Substring(0, slashIndex);

        return "{0}@{1}".F(user, domain);
    }
    
    public string Username => _username;

    #endregion IUserDirectoryCredentials

    public SecureString Password { get; }

    #endregion
}
