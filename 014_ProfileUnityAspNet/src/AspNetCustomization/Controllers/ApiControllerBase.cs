/*
 * Base class for API controllers that combines three jobs. It keeps a process-wide HMAC signing
 * key for JWTs in a static field, backed by a file next to the entry assembly. It reads identity,
 * role and session claims from the current User. It also wraps the message factory and grid paging
 * results. The key is created lazily on the first read of JwtKey, which either decrypts the stored
 * file or generates and stores a new key, and RotateJwtKey replaces it under the same lock;
 * GenerateJwtToken signs with whatever JwtKey returns at that moment. The instance helpers rely on
 * the injected log, role, session and message-factory services and need a request context, since
 * they read User and Request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Web;
using GARRETEC.Public.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ProfileUnity.AspNet.AspNetCustomization.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public abstract class ApiControllerBase : Controller
    {
        /// <summary>
        /// Shared by every derived controller and every request in the process; volatile so the
        /// unlocked null check in JwtKey sees an array fully published by another thread.
        /// </summary>
        internal static volatile byte[] _jwtKey = null;
        /// <summary>
        /// Serializes first-time key creation in JwtKey with key replacement in RotateJwtKey.
        /// </summary>
        private static readonly object _lockObject = new object();

        internal static CookieOptions AuthCookieOptions { get; set; }
        public static string AuthCookieName => "_ncfa";
        protected readonly ILogManager _logger;
        /// <summary>
        /// All four aliases below return the same injected log manager as _logger.
        /// </summary>
        protected ILogManager Logger => _logger;
        protected ILogManager Log => _logger;
        protected ILogManager _log => _logger;
        protected ILogManager _logManager => _logger;
        protected readonly IRoleManager _roleManager;
        protected readonly ISessionManager _sessionManager;
        protected readonly IWebMessageFactory _webMessageFactory;

        protected ApiControllerBase(
            ILogManager logManager,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory)
        {
            _logger = logManager;
            _roleManager = roleManager;
            _sessionManager = sessionManager;
            _webMessageFactory = webMessageFactory;
        }

        /// <summary>
        /// Double-checked locking: the first check skips the lock once a key exists, and the
        /// second, inside the lock, stops two first callers from both reading or generating a key.
        /// The bytes are the UTF-8 encoding of the key string, not its Base64 decoding, so a
        /// 64-character key string gives a 64-byte HMAC key.
        /// </summary>
        public static byte[] JwtKey
        {
            get
            {
                if (_jwtKey != null)
                    return _jwtKey;

                lock (_lockObject)
                {
                    if (_jwtKey != null)
                        return _jwtKey;

                    string keyString = GetOrCreateKeyString();
                    byte[] keyBytes = Encoding.UTF8.GetBytes(keyString);
                    _jwtKey = keyBytes;
                }

                return _jwtKey;
            }
        }

        /// <summary>
        /// The key file sits in the entry assembly's folder and is named after it with ".jwt", e.g.
        /// an entry assembly App in /srv/app gives /srv/app/App.jwt.
        /// </summary>
        private static string GetKeyFilePath()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            string assemblyName = entryAssembly.GetName().Name;
            string directory = Path.GetDirectoryName(entryAssembly.Location);
            return Path.Combine(directory, assemblyName + ".jwt");
        }

        /// <summary>
        /// An existing file is decrypted and used as is; otherwise a new key string is generated,
        /// encrypted, written, and returned in plain form. Any failure, such as an unreadable file,
        /// a decryption error or an unwritable folder, becomes an InvalidOperationException
        /// carrying the path, so JwtKey stays null and the next read tries again.
        /// </summary>
        private static string GetOrCreateKeyString()
        {
            string file = GetKeyFilePath();

            try
            {
                if (System.IO.File.Exists(file))
                {
                    var encryptedText = System.IO.File.ReadAllText(file);
                    return encryptedText.AesDecrypt();
                }
                else
                {
                    string newKeyString = GenerateSecureKeyString();
                    string toStore = newKeyString.AesEncrypt();
                    System.IO.File.WriteAllText(file, toStore);
                    return newKeyString;
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Failed to get or create JWT key at " + file, ex);
            }
        }

        /// <summary>
        /// The new key takes effect in memory before the file write, so tokens issued after this
        /// call are signed with it even when persisting fails. Holding the lock means a concurrent
        /// first read of JwtKey either finishes before this runs or later finds the rotated key,
        /// and never loads the old file over it.
        /// </summary>
        public static void RotateJwtKey()
        {
            lock (_lockObject)
            {
                string newKeyString = GenerateSecureKeyString();
                _jwtKey = Encoding.UTF8.GetBytes(newKeyString);

                string file = GetKeyFilePath();
                try
                {
                    string toStore = newKeyString.AesEncrypt();
                    System.IO.File.WriteAllText(file, toStore);
                }
                catch (Exception ex)
                {
                    // The in-memory key is already current, but persisting it failed; the next service
                    // start would fall back to the previous key file and reject freshly-issued JWTs.
                    throw new InvalidOperationException("JWT signing key was rotated in memory, but persisting it to " + file + " failed; the rotation will not survive a service restart", ex);
                }
            }
        }

        /// <summary>
        /// 48 random bytes Base64-encode to exactly 64 characters with no '=' padding, since 48 is
        /// a multiple of 3; the replacements make the string URL-safe, and TrimEnd then has nothing
        /// to strip.
        /// </summary>
        private static string GenerateSecureKeyString()
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] secretBytes = new byte[48];
                rng.GetBytes(secretBytes);

                string base64Key = Convert.ToBase64String(secretBytes);
                string base64UrlKey = base64Key
                    .Replace('+', '-')
                    .Replace('/', '_')
                    .TrimEnd('=');

                return base64UrlKey;
            }
        }

        private static byte[] GenerateSecureKey()
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] key = new byte[64];
                rng.GetBytes(key);
                return key;
            }
        }

        protected WebMessage CreateAlertMessage()
        {
            return (WebMessage)_webMessageFactory.CreateAlert();
        }

        protected WebMessage CreateAlertMessage(string message, params object[] args)
        {
            return (WebMessage)_webMessageFactory.CreateAlert(message.F(args));
        }

        /// <summary>
        /// The log uses the innermost exception from GetBaseException and adds the native code when
        /// it is a Win32Exception, but the factory still receives the exception as passed in,
        /// wrapper included.
        /// </summary>
        protected WebMessage CreateErrorMessage(Exception exception)
        {
            Exception exp = exception.GetBaseException();
            //Log an error just incase we have a 500 server error.
            _logger.Error("WebMessage Error: " + exp.Message);
            if (exp is Win32Exception exception1)
            {
                _logger.Error("Win32 Exception Code: " + exception1.NativeErrorCode);
            }

            return (WebMessage)_webMessageFactory.CreateError(exception);
        }

        protected WebMessage CreateErrorMessage()
        {
            _logger.Error("WebMessage Error: " + "No detail provided.");
            return (WebMessage)_webMessageFactory.CreateError();
        }

        /// <summary>
        /// The logger receives the raw message and args separately, while the factory receives
        /// message.F(args).
        /// </summary>
        protected WebMessage CreateErrorMessage(string message, params object[] args)
        {
            _logger.Error("WebMessage Error: " + message, args);
            return (WebMessage)_webMessageFactory.CreateError(message.F(args));
        }

        protected WebMessage CreateInfoMessage()
        {
            return (WebMessage)_webMessageFactory.CreateInfo();
        }

        protected WebMessage CreateInfoMessage(string message, params object[] args)
        {
            return (WebMessage)_webMessageFactory.CreateInfo(message.F(args));
        }

        protected WebMessage CreateInvalidFormMessage(string message, params object[] args)
        {
            return (WebMessage)_webMessageFactory.CreateInvalidForm(message.F(args));
        }

        protected WebMessage CreateInvalidFormMessage()
        {
            return (WebMessage)_webMessageFactory.CreateInvalidForm();
        }

        protected WebMessage CreateSuccessMessage()
        {
            return (WebMessage)_webMessageFactory.CreateSuccess();
        }

        protected WebMessage CreateSuccessMessage(string message, params object[] args)
        {
            return (WebMessage)_webMessageFactory.CreateSuccess(message.F(args));
        }

        /// <summary>
        /// A null default message becomes an empty string before it reaches the factory; the key is
        /// set on the returned message afterward.
        /// </summary>
        protected WebMessage CreateSuccessMessageWithKey(string messageKey, string defaultMessage)
        {
            var msg = (WebMessage)_webMessageFactory.CreateSuccess(defaultMessage ?? string.Empty);
            msg.MessageKey = messageKey;
            return msg;
        }

        /// <summary>
        /// Page defaults to 1. Total pages is count divided by rows, rounded up: 25 records at 10
        /// rows give ceil(2.5) = 3. When rows is null or 0 the division is skipped and TotalPages
        /// equals count.
        /// </summary>
        protected DataResults<T> WrapGridResults<T>(IList<T> data, int? rows, int? page, long count)
        {
            var results = new DataResults<T>
            {
                CurrentPage = page ?? 1,
                Rows = data,
                TotalPages = (rows ?? 0) > 0 ? (int)Math.Ceiling((double)count / rows!.Value) : count,
                TotalRecords = count
            };
            return results;
        }

        /// <summary>
        /// Every claim of the principal, across all its identities, goes into the token subject,
        /// which is signed with HMAC-SHA256 over JwtKey, so the first call may trigger loading or
        /// creating the key. An expiry is set only for a positive minute count; zero or a negative
        /// count leaves Expires unset here.
        /// </summary>
        internal static string GenerateJwtToken(ClaimsPrincipal claimsPrincipal, int expiresInMinutes = 0)
        {
            var tokenHandler = new JwtSecurityTokenHandler();

            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claimsPrincipal.Claims),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(JwtKey),
                    "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256")
            };

            if (expiresInMinutes > 0)
            {
                tokenDescriptor.Expires = DateTime.UtcNow.AddMinutes(expiresInMinutes);
            }

            var token = tokenHandler.CreateToken(tokenDescriptor);

            return tokenHandler.WriteToken(token);
        }

        /// <summary>
        /// A missing name claim gives an empty user name, and each claim is rendered as "type:
        /// value".
        /// </summary>
        protected UserIdentity CurrentUser()
        {
            var id = new UserIdentity
            {
                UserName = User.FindFirst(ClaimTypes.Name)?.Value ?? "",
                Claims = User.Claims.Select(c => c.Type + ": " + c.Value).ToList()
            };
            return id;
        }

        /// <summary>
        /// Only a claim of type "id" counts; when it is absent the method throws an access-denied
        /// exception instead of returning null.
        /// </summary>
        protected string CurrentUserId()
        {
            //Always try treating the User as an ID first
            var userId = User.FindFirst("id")?.Value;

            if (userId != null)
                return userId;

            throw new UserAccessDeniedException("User ID does not exist in claim.");
        }

        /// <summary>
        /// Choice order: no User gives null; a configured service account that validates is
        /// returned as IWindowsCredentials; a validation that returns false falls through quietly,
        /// and one that throws is logged as a warning and also falls through; last comes the
        /// session store entry keyed by the sessionId claim, which may itself be null.
        /// </summary>
        protected ICredentials GetCurrentCredentials()
        {
            if (User == null)
            {
                _logger.Debug("** MainModule::GetCurrentCredentials-> Context CurrentUser is null");
                return null;
            }

            // Use session windows credentials to interact with entities (for ServiceAccount nulls) 
            if (_roleManager.ServiceAccount is { } svcAccount)
            {
                _logger.Info(" ** MainModule::GetCurrentCredentials-> ValidateServiceAccount true");
                try
                {
                    if (_roleManager.ValidateServiceAccount(null))
                    {
                        _logger.Debug($"** MainModule::GetCurrentCredentials-> ValidateServiceAccount true, {svcAccount.Username}");
                        return (IWindowsCredentials)svcAccount;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("**Service account credentials are invalid; failing back to session credentials**");
                    _logger.Warn(ex);
                }
            }

            var sessionId = SessionId();
            var cred = string.IsNullOrEmpty(sessionId) ? null : _sessionManager[sessionId];

            if (cred == null)
            {
                _logger.Debug($"** MainModule::GetCurrentCredentials-> Using session creds, session creds are null!");
            }
            else
            {
                _logger.Debug("** MainModule::GetCurrentCredentials-> Using session credentials instead of service account for server-to-server operations.");
            }

            return cred;
        }

        /// <summary>
        /// Unlike GetCurrentCredentials, this ignores the service account and gives null when there
        /// is no sessionId claim or the stored entry is not IWindowsCredentials.
        /// </summary>
        protected IWindowsCredentials GetSessionWindowsCredentials()
        {
            var sessionId = SessionId();
            return string.IsNullOrEmpty(sessionId) ? null : _sessionManager[sessionId] as IWindowsCredentials;
        }

        /// <summary>
        /// Null when the claim is absent; the callers above treat null and empty alike.
        /// </summary>
        protected string SessionId()
        {
            return User.FindFirst("sessionId")?.Value;
        }

        protected void RequiresAnyClaim(params string[] requiredClaims)
        {
            RequiresAnyClaim(() => throw new RolePermissionsException("Missing required role permission(s)."), requiredClaims);
        }

        /// <summary>
        /// Passes when any role claim equals any required name, so an empty requiredClaims list
        /// always runs the action. A null action turns the check into a no-op. Any exception in the
        /// try, including one thrown by the action itself, is caught and the action runs again, so
        /// for a throwing action the caller sees the exception from its second run.
        /// </summary>
        protected void RequiresAnyClaim(Action action, params string[] requiredClaims)
        {
            try
            {
                bool isAuthorized = User.Claims
                    .Where(c => c.Type == ClaimTypes.Role)
                    .Select(c => c.Value)
                    .Any(role => requiredClaims.Contains(role));

                if (!isAuthorized)
                    action?.Invoke();
            }
            catch (Exception)
            {
                action?.Invoke();
            }
        }

        protected void RequiresClaims(params string[] requiredClaims)
        {
            RequiresClaims(() => throw new RolePermissionsException("Missing role permission(s)."), requiredClaims);
        }

        /// <summary>
        /// Requires every named role. An empty list passes because All over nothing is true, and
        /// duplicate names make no difference since roles are matched through a set. Exceptions are
        /// handled as in RequiresAnyClaim, with the action run again from the catch.
        /// </summary>
        protected void RequiresClaims(Action action, params string[] requiredClaims)
        {
            try
            {
                var userRoles = User.Claims
                    .Where(c => c.Type == ClaimTypes.Role)
                    .Select(c => c.Value)
                    .ToHashSet();

                bool isAuthorized = requiredClaims.All(role => userRoles.Contains(role));

                if (!isAuthorized)
                    action?.Invoke();
            }
            catch (Exception)
            {
                action?.Invoke();
            }
        }

        protected void RequiresAdmin()
        {
            RequiresClaims(() => throw new RolePermissionsException("Administrator role required."), "admin");
        }

        /// <summary>
        /// Unlike RequiresAdmin, this has no try/catch and throws nothing for a missing role; it
        /// only reports whether "admin" is among the role claims.
        /// </summary>
        protected bool IsAdmin()
        {
            var userRoles = User.Claims
                .Where(c => c.Type == ClaimTypes.Role)
                .Select(c => c.Value)
                .ToHashSet();

            return userRoles.Contains("admin");
        }

        /// <summary>
        /// Null page and rows become 0, whereas WrapGridResults defaults page to 1; a null sort
        /// field and sort order become empty strings.
        /// </summary>
        protected ResultsFilter DefaultFilter(int? rows, int? page, string sidx, string sord)
        {
            return new ResultsFilter(page ?? 0, rows ?? 0, sidx ?? "", sord ?? "");
        }

        /// <summary>
        /// Returns null unless the query has searchFields parsing as true, and otherwise a list
        /// that may be empty. Each public property of TType whose name is a query key adds one
        /// search built from the first value of that key; keys with no values are skipped.
        /// </summary>
        protected IList<IMongoFieldSearch> FieldSearches<TType>()
        {
            var results = new List<IMongoFieldSearch>();

            var requestParms = Request.Query;
            var hasSearchFields = false;

            if (requestParms.ContainsKey("searchFields"))
            {
                if (requestParms.TryGetValue("searchFields", out var searchFieldsValue) && searchFieldsValue.Count > 0)
                {
                    // An unparsable value such as "yes" leaves hasSearchFields false, because
                    // TryParse sets it to false on failure.
                    bool.TryParse(searchFieldsValue[0], out hasSearchFields);
                }
            }

            if (!hasSearchFields) return null;

            var properties = typeof(TType).GetProperties();


            foreach (var info in properties)
            {
                string fieldName = info.Name;

                if (requestParms.ContainsKey(info.Name))
                {
                    string value = null;
                    if (requestParms.TryGetValue(info.Name, out var paramValue) && paramValue.Count > 0)
                    {
                        value = paramValue[0];
                    }

                    if (value != null)
                    {
                        IMongoFieldSearch fieldSearch;

                        // Exact type comparison: a DateTime? property is not typeof(DateTime) and
                        // goes to the regex branch instead.
                        if (info.PropertyType == typeof(DateTime))
                        {
                            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                            // Three or more parts skip the property through the continue below.
                            // double.Parse throws on text that is not a number, and that exception
                            // leaves this method.
                            var values = value.Split(',');

                            // One value, or two comma-separated values, are read as Unix epoch
                            // milliseconds in UTC, for example "0,86400000" covers the first day
                            // of 1970. An empty side means an open range.
                            if (values.Length == 1)
                            {
                                fieldSearch = new DateRangeFieldSearch()
                                {
                                    FieldName = fieldName,
                                    BeginDate = values[0].IsEmpty() ? DateTime.MinValue : epoch.AddMilliseconds(double.Parse(values[0]))
                                };
                            }
                            else if (values.Length == 2)
                            {
                                fieldSearch = new DateRangeFieldSearch()
                                {
                                    FieldName = fieldName,
                                    BeginDate = values[0].IsEmpty() ? DateTime.MinValue : epoch.AddMilliseconds(double.Parse(values[0])),
                                    EndDate = values[1].IsEmpty() ? DateTime.MaxValue : epoch.AddMilliseconds(double.Parse(values[1])),
                                };
                            }
                            else
                                continue;
                        }
                        else if (info.PropertyType.IsEnum)
                        {
                            // A nullable enum property fails IsEnum and is searched as text
                            // instead. This branch collects the integer value of every member
                            // whose GetName result contains the query text ignoring case, e.g.
                            // "act" matches both Active and Inactive; no match still adds a search
                            // with an empty value list.
                            var type = info.PropertyType;


                            IList<int> enumValues = new List<int>();

                            foreach (var e in Enum.GetValues(type))
                            {
                                var member = (Enum)Convert.ChangeType(e, type);

                                var name = member.GetName();

                                if (name.IndexOf(value, StringComparison.CurrentCultureIgnoreCase) >= 0)
                                {
                                    enumValues.Add(Convert.ToInt32(member));
                                }
                            }

                            fieldSearch = new EnumFieldSearch()
                            {
                                FieldName = fieldName,
                                EnumValues = enumValues
                            };
                        }
                        else
                        {
                            // Escaping makes the query text match literally, so "a.b" becomes the
                            // pattern a\.b; option "i" makes the match case-insensitive, and with
                            // no anchors it can match anywhere in the field.
                            fieldSearch = new RegexFieldSearch()
                            {
                                FieldName = fieldName,
                                RegexOptions = "i",
                                RegexPattern = Regex.Escape(value)
                            };
                        }

                        results.Add(fieldSearch);
                    }

                }

            }

            return results;
        }

        /// <summary>
        /// Checks only for null, so empty strings pass; the first null, in argument order, throws
        /// ArgumentNullException naming that parameter and the calling method.
        /// </summary>
        protected void ValidateParameters(string methodName, params (string value, string paramName)[] parameters)
        {
            foreach (var (paramValue, paramName) in parameters)
            {
                if (paramValue == null)
                    throw new ArgumentNullException(paramName, $"Missing parameter: {paramName} ({methodName})");
            }
        }
    }
}
