using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.WindowsManagement.Security.Credentials
{
    /// <summary>
    /// Checks console users stored in the database. Only local users count, those not linked to
    /// the directory (whatever their Type, which upgrades set for every user); the name matches
    /// without regard to case. A user whose stored password is
    /// empty signs in with an empty password, and is then asked to set one.
    /// </summary>
    public class LocalCredentialValidationService : ILocalCredentialValidationService
    {
        private readonly IProuDatabaseManager _prouDatabaseManager;

        public LocalCredentialValidationService(IProuDatabaseManager prouDatabaseManager)
        {
            _prouDatabaseManager = prouDatabaseManager;
        }

        public ILocalCredentials GetCredentials(string username, string password)
        {
            return GetCredentials(username, password.ToSecureString());
        }

        public ILocalCredentials GetCredentials(string username, SecureString password)
        {
            return new LocalCredentials(username, password);
        }

        public bool ValidateCredentials(ILocalCredentials credentials)
        {
            var user = FindLocalUser(credentials.Username);
            if (user == null)
                return false;

            var password = credentials.Password == null ? "" : new NetworkCredential(string.Empty, credentials.Password).Password;
            if (user.Password.IsEmpty())
                return password.IsEmpty();

            return HashUtility.ValidatePassword(password, user.Password);
        }

        public bool IsUserDisabled(string username)
        {
            return FindLocalUser(username)?.Disabled == true;
        }

        private User FindLocalUser(string username)
        {
            if (username.IsEmpty())
                return null;

            var filter = Builders<User>.Filter.And(
                Builders<User>.Filter.Regex(u => u.Name, new BsonRegularExpression("^" + Regex.Escape(username.ToLower()) + "$", "i")),
                Builders<User>.Filter.Eq(u => u.LinkToLdap, false));
            return _prouDatabaseManager.GetByField(filter);
        }
    }
}
