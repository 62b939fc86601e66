/*
 * Holds a Windows username, a SecureString password and a domain, splitting a combined user string
 * when no domain is given and falling back to the environment's domain name. Once a user is
 * tagged, that user's domain overrides the stored one, and GetUserPrincipalName builds an @-style
 * name from the stored username.
 */
using System;
using System.Security;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.ActiveDirectory.Internal
{
    public class WindowsCredentials : IWindowsCredentials
    {
        private readonly string _domain;
        private readonly string _username;

        /// <summary>
        /// An empty domain makes the username go through parsing, which also sets
        /// UsePreWindows2000Username; when a domain is passed, that flag stays false.
        /// </summary>
        public WindowsCredentials(string username, SecureString password, string domain = "")
        {
            if (domain.IsEmpty())
            {
                ParseDomainAndUser(username, out _username, out domain);
            }
            else
            {
                _username = username;
            }

            _domain = domain.IsEmpty() ? EnvironmentUtility.DomainName : domain;
            Password = password;
        }

        public bool UsePreWindows2000Username { get; set; }
        public void SetUserTag(IUser user)
        {
            UserTag = user;
        }
        public IUser UserTag { get; private set; }
        /// <summary>
        /// The tagged user's domain takes precedence; the stored one applies only when there is no
        /// tag or the tag's Domain is null.
        /// </summary>
        public string Domain => UserTag?.Domain ?? _domain;

        public void ParseDomainAndUser(string stringToParse, out string username, out string domain)
        {
            if (stringToParse.IsEmpty())
            {
                username = null;
                domain = null;
                throw new ArgumentNullException("stringToParse", "User cannot be null or blank.");
            }

            // Surrounding whitespace is trimmed before LdapUtility splits the string.
            username = stringToParse.Trim();
            UsePreWindows2000Username = LdapUtility.ParseDomainAndUser(username, out username, out domain);

            if (domain.IsEmpty())
            {
                domain = EnvironmentUtility.DomainName;
            }
        }

        public string GetUserPrincipalName()
        {
            if (Username.Contains("@"))
            {
                return Username;
            }

            // A name with no backslash is paired with Domain, which may come from the tagged user.
            if (!Username.Contains("\\"))
            {
                return "{0}@{1}".F(Username, Domain);
            }

            var slashIndex = Username.IndexOf("\\", StringComparison.Ordinal);
            var shortUserName = Username.Substring(slashIndex + 1);
            var shortDomain = Username.Substring(0, slashIndex);
            return "{0}@{1}".F(shortUserName, shortDomain);
        }

        public string Username => _username;
        public SecureString Password { get; }
    }
}
