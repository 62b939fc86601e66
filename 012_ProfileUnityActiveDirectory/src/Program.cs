/*
 * Runs one directory operation named on the command line and prints its result as one JSON line on
 * standard output. Log lines go to standard error through ConsoleLogManager. Arguments are
 * positional: method name, server address, page size, size limit, cross-domain flag, a
 * '|'-separated attribute list, then two optional flags, then the arguments of the chosen method,
 * all read through one running index. Main catches every exception and logs it, so failures show
 * only as an error line on standard error and a missing JSON line. Decrypt turns an encrypted
 * "username, password, domain" string into WindowsCredentials for GetUser and StartTLS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using GARRETEC.Public.Extensions;
using System.Diagnostics;
using System.Security;
using ProfileUnity.ActiveDirectory;
using ProfileUnity.Public.Entities.Credentials;
using ProfileUnity.Public.Entities.Directory;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.ActiveDirectory.Internal;
using DomainController = ProfileUnity.ActiveDirectory.Internal.DomainController;

namespace ProfileUnity.ActiveDirectory
{
    public class Program
    {
        /// <summary>
        /// A missing argument throws IndexOutOfRangeException, and a malformed number or flag
        /// throws FormatException; both reach the catch at the end.
        /// </summary>
        public static void Main(string[] args)
        {
            var logger = new global::ProfileUnity.ActiveDirectory.Internal.ConsoleLogManager();
            try
            {
                Stopwatch stopwatch = Stopwatch.StartNew();

                logger.Debug($"Main input {string.Join(", ", args)}");

                // i is shared by every read below, and each args[i++] consumes the next position.
                // C# evaluates call arguments left to right, so the method calls read their
                // arguments in written order.
                int i = 0;
                string methodName = args[i++];
                string serverAddress = args[i++];
                int pageSize = int.Parse(args[i++]);
                int sizeLimit = int.Parse(args[i++]);
                bool supportCrossDomain = bool.Parse(args[i++]);
                // The sixth argument is split on '|' and each piece trimmed; for example "cn |
                // mail|sAMAccountName" gives ["cn", "mail", "sAMAccountName"].
                List<string> attributesToLoad = (from s in args[i++].Split('|') select s.Trim()).ToList();
                // If the position exists it is consumed even when it does not parse, and an absent
                // or unparsable value gives false. This means method arguments always start after
                // these two positions whenever both are present. For example, [GetDomains, srv,
                // 100, 0, false, cn, true] takes "true" as this flag, leaving GetDomains nothing
                // to read.
                bool conflictingContainersAllowed = bool.TryParse(i < args.Length ? args[i++] : null, out bool p) && p;
                bool enableDisableValuesReturnedAsStrings = bool.TryParse(i < args.Length ? args[i++] : null, out bool p2) && p2;


                var manager = new InProcessActiveDirectoryManager(serverAddress,
                    pageSize,
                    sizeLimit,
                    attributesToLoad,
                    supportCrossDomain,
                    logger,
                    null,
                    conflictingContainersAllowed,
                    enableDisableValuesReturnedAsStrings);

                // Method names compare without regard to case. A name that matches no branch runs
                // nothing and prints no JSON, and only the duration is logged.
                if (methodName.Equals("CreateGroup", StringComparison.OrdinalIgnoreCase))
                {
                    manager
                        .CreateGroup(args[i++], args[i++], args[i++], null);
                }
                else if (methodName.Equals("GetAllGroups", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetAllGroups(args[i++], bool.Parse(args[i++]), args[i++], bool.Parse(args[i++]), null);
                    // A null result serializes as "null". Each element must be a Group, or Cast
                    // throws InvalidCastException when ToList enumerates it.
                    string json = JsonConvert.SerializeObject(data?.Cast<Group>().ToList());
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetGroup", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager.GetGroup(args[i++], args[i++], null);
                    string json = JsonConvert.SerializeObject((Group)data);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetComputers", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetComputers(args[i++], args[i++], null);
                    string json = JsonConvert.SerializeObject(data?.Cast<Computer>().ToList());
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetDomainControllers", StringComparison.OrdinalIgnoreCase))
                {
                    var results = manager
                        .GetDomainControllers(null);
                    // DomainController here is the alias for the internal class declared at the
                    // top, so elements of any other IDomainController type fail the cast.
                    string json = JsonConvert.SerializeObject(results?.Cast<DomainController>().ToList());
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetDomains", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetDomains(bool.Parse(args[i++]));
                    string json = JsonConvert.SerializeObject(data);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("CreateOrganizationalUnitByDistinguishedName",
                             StringComparison.OrdinalIgnoreCase))
                {
                    manager
                        .CreateOrganizationalUnitByDistinguishedName(args[i++], args[i++], null);
                }
                else if (methodName.Equals("GetOrganizationalUnitByDistinguishedName",
                             StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetOrganizationalUnitByDistinguishedName(args[i++], args[i++], null);
                    string json = JsonConvert.SerializeObject((Ou)data);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetOrganizationalUnitByName", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetOrganizationalUnitByName(args[i++], args[i++], null);
                    string json = JsonConvert.SerializeObject((Ou)data);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetOrganizationalUnits", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetOrganizationalUnits(args[i++], args[i++], null);
                    string json = JsonConvert.SerializeObject(data?.Cast<Ou>().ToList());
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetUser", StringComparison.OrdinalIgnoreCase))
                {
                    // The credential argument goes through Decrypt, so an empty string or one that
                    // does not split into three parts reaches GetUser as null.
                    var credentials = Decrypt(args[i++]);
                    var data = manager.GetUser(credentials, null);
                    string json = JsonConvert.SerializeObject((User)data);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetUserByEmail", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetUserByEmail(args[i++], bool.Parse(args[i++]), args[i++]);
                    string json = JsonConvert.SerializeObject((User)data);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetUserByUsername", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetUserByUsername(args[i++], args[i++], bool.Parse(args[i++]), null);
                    string json = JsonConvert.SerializeObject((User)data);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetUserImage", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager.GetUserImage(args[i++], args[i++], null);
                    // The image bytes are sent as a Base64 JSON string. A null image serializes as
                    // "null", not as an empty string.
                    string json = JsonConvert.SerializeObject(data == null ? null : Convert.ToBase64String(data));
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetUsers", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetUsers(args[i++], args[i++], null);
                    string json = JsonConvert.SerializeObject(data?.Cast<User>().ToList());
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetUsersFromGroup", StringComparison.OrdinalIgnoreCase))
                {
                    var data = manager
                        .GetUsersFromGroup(args[i++], bool.Parse(args[i++]), args[i++], null);
                    string json = JsonConvert.SerializeObject(data?.Cast<User>().ToList());
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("UploadUserImage", StringComparison.OrdinalIgnoreCase))
                {
                    manager
                        .UploadUserImage(args[i++], args[i++], Convert.FromBase64String(args[i++] ?? ""), bool.Parse(args[i++]), null);
                }
                else if (methodName.Equals("GetMembers", StringComparison.OrdinalIgnoreCase))
                {
                    // GetMembers returns through two out parameters, so they are packed into one
                    // UsersAndGroups object to keep the output a single JSON value.
                    manager.GetMembers(args[i++], args[i++], out var users, out var groups);

                    var itemData = new UsersAndGroups
                    {
                        Users = users?.Cast<User>().ToList(),
                        Groups = groups?.Cast<Group>().ToList()
                    };

                    string json = JsonConvert.SerializeObject(itemData);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetObjectBySid", StringComparison.OrdinalIgnoreCase))
                {
                    var t = manager.GetObjectBySid(args[i++]);
                    string json = JsonConvert.SerializeObject(t);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("GetAdTree", StringComparison.OrdinalIgnoreCase))
                {
                    var t = manager.GetAdTree(args[i++], null);
                    string json = JsonConvert.SerializeObject((DirectoryNode)t);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("SearchAdObjects", StringComparison.OrdinalIgnoreCase))
                {
                    var t = manager.SearchAdObjects(args[i++], args[i++], null);
                    string json = JsonConvert.SerializeObject(t);
                    Console.Out.WriteLine(json);
                }
                else if (methodName.Equals("ClearAdCache", StringComparison.OrdinalIgnoreCase))
                {
                    // Reaches the catch below and is logged as an error, with no JSON printed.
                    throw new NotSupportedException();
                }
                else if (methodName.Equals("StartTLS", StringComparison.OrdinalIgnoreCase))
                {
                    // The credential string must decrypt to the three-part form; username,
                    // password and domain are then passed separately with a port-like integer and
                    // a flag.
                    var credentials = Decrypt(args[i++]);
                    var t = manager.StartTLS(credentials.Username, credentials.Password, credentials.Domain,
                        int.Parse(args[i++]), bool.Parse(args[i++]));
                    string json = JsonConvert.SerializeObject(t);
                    Console.Out.WriteLine(json);
                }

                // Logged only when the operation finishes without throwing.
                logger.Debug($"Main duration '{stopwatch.Elapsed}'");

            }
            catch (Exception e)
            {
                // Exceptions are swallowed here after logging, so Main returns normally in every
                // case.
                logger.Error($"Main error '{e.GetType().Name}' '{e.Message}' '{e.StackTrace}'");
            }

        }

        /// <summary>
        /// Returns null for a null or empty input, and for decrypted text that does not split into
        /// exactly three parts on "||-||". For example, "user||-||secret||-||DOMAIN" yields user,
        /// secret and DOMAIN, while a password containing "||-||" gives four parts and null.
        /// </summary>
        static IWindowsCredentials Decrypt(string encryptedImpersonationCreds)
        {
            if (string.IsNullOrEmpty(encryptedImpersonationCreds))
            {
                return null;
            }

            string decrypted = encryptedImpersonationCreds.AesDecrypt();
            var creds = decrypted.Split(new[] { "||-||" }, StringSplitOptions.None);
            if (creds.Length != 3)
            {
                return null;
            }

            string username = creds[0];
            string unsecuredPassword = creds[1];
            string domain = creds[2];
            // The plain-text password is copied into a SecureString one character at a time,
            // because WindowsCredentials takes the password in that form.
            var password = new SecureString();
            foreach (var character in unsecuredPassword)
            {
                password.AppendChar(character);
            }
            return new WindowsCredentials(username, password, domain);
        }
    }

/// <summary>
/// Carries the two out results of GetMembers as one object for JSON output. Either list is null
/// when GetMembers gave null for it.
/// </summary>
public class UsersAndGroups
{
    public List<User> Users { get; set; }

    public List<Group> Groups { get; set; }
}
}
