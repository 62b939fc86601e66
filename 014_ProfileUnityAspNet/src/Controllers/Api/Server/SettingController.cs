/*
 * Serves the server configuration over HTTP, working on one shared settings object from
 * _hostProuSettings that handlers read directly and change in place before calling one of its Save
 * methods. Handlers return a WebMessage: a success message is built first and swapped for an error
 * or alert message when a step fails. After most writes, GetSettingsProxy refreshes the stored
 * settings and maps them to a read proxy, which goes back as the message Tag. Grid routes page
 * in-memory lists of global variables, profile disk assignments and path overrides, and the report
 * route gathers data from many managers into a PDF or text file. Key-values go through
 * _keyValueManager, and the role service account is checked against Active Directory before it is
 * stored.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using ProfileUnity.AspNet.AspNetCustomization;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Model.Server.Setting;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.ProfileDisk;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ProfileUnity.AspNet.Controllers.Api.Server
{
    /// <summary>
    /// Reads and saves the server settings, one section or property at a time or all at once.
    /// </summary>
    [ApiController]
    [Route("api/server/[controller]")]
    public class SettingController : ApiControllerBase
    {
        /// <summary>
        /// Windows service name passed to the sc commands in HandleTogglingFlexDisk.
        /// </summary>
        private const string FLEXDISK_SERVICE_NAME = "FlexDiskService";
        /// <summary>
        /// Sent in place of a stored SMTP password, and recognised on the way back as "keep the
        /// stored password".
        /// </summary>
        private const string SMTP_PASSWORD_MASK = "<masked_pwd>";

        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IAzureCommon _azureCommon;
        private readonly ICertificateManager _certificateManager;
        private readonly ICloudCredentialManager _cloudCredentialManager;
        private readonly IClusterModeManager _clusterModeManager;
        private readonly ICommandFactory _commandFactory;
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IFlexDiskServerManager _flexDiskServerManager;
        private readonly IGroupManager _groupManager;
        private readonly IHeartBeatMonitor _heartBeatMonitor;
        private readonly IHostProuSettings _hostProuSettings;
        private readonly IKeyValueManager _keyValueManager;
        private readonly ILicenseManager _licenseManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IReportFactory _reportFactory;
        private readonly ITemplateManager _templateManager;
        private readonly IUserManager _userManager;
        private readonly IWebServiceManager _webServiceManager;
        private readonly IWindowsCredentialValidationService _windowsCredentialValidationService;
        /// <summary>
        /// True only while PostSettingsInitial runs PostSettings; PostSettings passes it to Save,
        /// and GetSettingsProxy passes it to Refresh.
        /// </summary>
        private bool initialSettingsPost = false;

        /// <summary>
        /// Keeps the injected managers; the log, role, session and web message services go to the
        /// base controller.
        /// </summary>
        public SettingController(IActiveDirectoryManager activeDirectoryManager, IAzureCommon azureCommon, ICertificateManager certificateManager, ICloudCredentialManager cloudCredentialManager, IClusterModeManager clusterModeManager, ICommandFactory commandFactory, IFlexDiskManager flexDiskManager, IFlexDiskServerManager flexDiskServerManager, IGroupManager groupManager, IHeartBeatMonitor heartBeatMonitor, IHostProuSettings hostProuSettings, IKeyValueManager keyValueManager, ILicenseManager licenseManager, ILogManager logManager, IProuDatabaseManager prouDatabaseManager, IReportFactory reportFactory, IRoleManager roleManager, ISessionManager sessionManager, ITemplateManager templateManager, IUserManager userManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, IWindowsCredentialValidationService windowsCredentialValidationService) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _activeDirectoryManager = activeDirectoryManager;
            _azureCommon = azureCommon;
            _certificateManager = certificateManager;
            _cloudCredentialManager = cloudCredentialManager;
            _clusterModeManager = clusterModeManager;
            _commandFactory = commandFactory;
            _flexDiskManager = flexDiskManager;
            _flexDiskServerManager = flexDiskServerManager;
            _groupManager = groupManager;
            _heartBeatMonitor = heartBeatMonitor;
            _hostProuSettings = hostProuSettings;
            _keyValueManager = keyValueManager;
            _licenseManager = licenseManager;
            _prouDatabaseManager = prouDatabaseManager;
            _reportFactory = reportFactory;
            _templateManager = templateManager;
            _userManager = userManager;
            _webServiceManager = webServiceManager;
            _windowsCredentialValidationService = windowsCredentialValidationService;
        }

        /// <summary>
        /// Removes one global variable, matching its name without regard to case, and saves all
        /// settings.
        /// </summary>
        [HttpDelete("variables/{variable}")]
        public WebMessage DeleteVariable([FromRoute] string variable)
        {
            RequiresAdmin();
            var message = CreateSuccessMessage();

            try
            {
                // Surrounding spaces are dropped so " Path " finds the variable "Path".
                variable = variable.Trim();

                // Variables is searched as a sequence of key/value pairs; when nothing matches,
                // FirstOrDefault gives the default pair, whose Key is null.
                var removeItem = _hostProuSettings.GlobalVariable.Variables.FirstOrDefault(v =>
                    v.Key.ToLower().Equals(variable, StringComparison.InvariantCultureIgnoreCase));

                // An unknown name saves nothing and still returns success, without a settings Tag.
                if (removeItem.Key != null)
                {
                    _hostProuSettings.GlobalVariable.Variables.Remove(removeItem.Key);
                    _logger.Info("*** SAVING SETTINGS ***");
                    _hostProuSettings.Save();
                    // The Tag carries the refreshed settings, so the client can redraw without
                    // another request.
                    message.Tag = GetSettingsProxy();
                }
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Deletes a stored key-value by its trimmed key; a key that is not found still counts as
        /// success.
        /// </summary>
        [HttpDelete("keyvalue/{key}")]
        public WebMessage DeleteKeyValue([FromRoute] string key)
        {
            RequiresAdmin();
            var message = CreateSuccessMessage();

            try
            {
                // The entry is looked up first because Delete takes its id, not its key.
                var item = _keyValueManager.GetByKey(CurrentUserId(), key.Trim(), true);
                if (item == null)
                    return message;

                _keyValueManager.Delete(CurrentUserId(), item.Id);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Reads the value of one key-value entry for the current user.
        /// </summary>
        [HttpGet("keyvalue/{key}")]
        public WebMessage GetKeyValue([FromRoute] string key)
        {
            var message = CreateSuccessMessage();

            try
            {
                // The key is trimmed and lowercased before the reserved-word check and the lookup,
                // so "  MyKey " is looked up as "mykey".
                key = key.Trim().ToLower();
                // The lowered key is compared exactly with each reserved key, so only a lowercase
                // entry in that list can match.
                if (Constants.Keys.ReservedKeys.Any(k => k.Equals(key)))
                {
                    throw new InvalidKeyValueException("Key cannot contain reserved word: " + key);
                }

                KeyValue item = _keyValueManager.GetByKey(CurrentUserId(), key, true);
                if (item == null)
                {
                    // A missing key gives an alert message, not an error.
                    return CreateAlertMessage("key not found");
                }

                message.Tag = item.Value;
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Returns the role service account settings as JSON, or an info message when no service
        /// account is set.
        /// </summary>
        [HttpGet("serviceac")]
        public WebMessage GetServiceAccount()
        {
            var message = CreateSuccessMessage();
            try
            {
                // The role manager's ServiceAccount decides whether one is configured; the value
                // sent back comes from the stored Role settings.
                if (_roleManager.ServiceAccount == null)
                    return CreateInfoMessage("Service credentials not provided.");

                message.Tag = _hostProuSettings.Role.ToJson();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Runs the role manager's validation of the configured service account and returns its
        /// result as the Tag.
        /// </summary>
        [HttpGet("serviceaccount/validate")]
        public WebMessage GetServiceAccountValidate()
        {
            var message = CreateSuccessMessage();

            try
            {
                if (_roleManager.ServiceAccount == null)
                    return CreateInfoMessage("Service credentials not provided.");

                message.Tag = _roleManager.ValidateServiceAccount(null);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Returns one settings section, or one property of it, as plain JSON. The few values
        /// SettingReadPolicy lists are readable before sign-in; all others need the admin role.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("{setting}/{property?}")]
        public object GetSetting([FromRoute] string setting, [FromRoute] string property)
        {
            // The policy is asked before the name is checked, so an empty setting name still goes
            // through RequiresAdmin.
            if (!SettingReadPolicy.IsReadableWithoutAdmin(setting, property))
                RequiresAdmin();

            // An empty section name gives 405 instead of a WebMessage.
            if (setting.IsEmpty())
                return StatusCode((int)HttpStatusCode.MethodNotAllowed);

            try
            {
                // The section is found on the settings object by its name; with a property name,
                // that property is read from the section.
                object value = _hostProuSettings.GetPropertyValueByString(setting);
                if (property.IsNotEmpty())
                {
                    value = value.GetPropertyValueByString(property);
                }
                return Json(value);
            }
            catch (Exception)
            {
                // Any failure to find the section or property is only logged at debug level, and
                // the request ends with 405 below.
                _logger.Debug("Setting not found by name: " + setting + "." + property);
            }

            return StatusCode((int)HttpStatusCode.MethodNotAllowed);
        }

        /// <summary>
        /// Returns the whole settings read proxy, with the SMTP password masked, as the message
        /// Tag.
        /// </summary>
        [HttpGet("")]
        public WebMessage GetSettings()
        {
            var message = CreateSuccessMessage();

            try
            {
                message.Tag = GetSettingsProxy();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Builds a settings report file named after the host and streams it as a download.
        /// </summary>
        [HttpGet("report/{format}")]
        public FileStreamResult GetSettingsReport([FromRoute] string format)
        {
            RequiresAdmin();
            try
            {
                // Only the first stored FlexDisk server goes into the report; with none stored the
                // value is null.
                FlexDiskServer flexDiskServer = _flexDiskServerManager.GetAll(CurrentUserId()).FirstOrDefault();
                IList<CloudCredential> cloudCredentials = _cloudCredentialManager.GetAll(CurrentUserId());
                X509Certificate2[] certificates = _certificateManager.GetCertificates("localmachine", "root");
                IList<ICollection<IPulseSummary>> pulseSummaries = _heartBeatMonitor.GetClusterSummary();
                IList<IVcCredentials> vcCredentials;
                IList<IHorizonCredentials> horizonCredentials;
                // The virtual center and Horizon credentials come from the FlexDisk web service;
                // if either call throws, both lists become empty so the report is still built.
                try
                {
                    vcCredentials = _flexDiskManager.Web().Get.VirtualCenters();
                    horizonCredentials = _flexDiskManager.Web().Get.HorizonCredentials();
                }
                catch
                {
                    vcCredentials = new List<IVcCredentials>();
                    horizonCredentials = new List<IHorizonCredentials>();
                }

                IList<Template> templates = _templateManager.GetAll(CurrentUserId());
                IList<RolePermission> rolePermissions = _roleManager.GetAll(CurrentUserId());
                // A server with no directory service stored reports an empty one.
                AzureADSettings directoryService = _keyValueManager.GetByKey<AzureADSettings>(CurrentUserId(), "azure-ad-settings", false) ?? new AzureADSettings();
                IList<User> users = _userManager.GetAll(CurrentUserId());
                IList<Group> userGroups = _groupManager.GetAll(CurrentUserId());
                // The count returned through the out parameter is not needed and is discarded.
                IList<ILicense> licenses = _licenseManager.GetAll(null, out _, null);
                IList<LicenseServerContactAddress> licenseServerContactInfo = LicenseServerHelpers
                    .GetLicenseServersFromMongo(_prouDatabaseManager, _logger).ToList();
                IList<ILicenseInfo> licenseInfo = _licenseManager.GetInfo();

                // Proxy settings are read with a null user id, unlike the other lookups here.
                ProxySettings key = _keyValueManager.GetByKey<ProxySettings>(null, "proxy-settings", false);

                // The app registration is looked up only when AVD app attach has a client id;
                // otherwise, or when none is found, it is null.
                var appReg = string.IsNullOrEmpty(_hostProuSettings.AvdAppAttach.ClientId) ? null : _azureCommon.GetAppRegistrations(_hostProuSettings.AvdAppAttach.ClientId, false)?.FirstOrDefault();

                // The format is parsed without regard to case, and a value that names no
                // ReportFormatType member falls back to Pdf: "pdf" and "xyz" both give a PDF.
                if (!Enum.TryParse(format, true, out ReportFormatType formatType))
                {
                    formatType = ReportFormatType.Pdf;
                }

                // No manager keeps database backup schedules, so the report lists none.
                var backupSchedules = new List<IDatabaseBackupSchedule>();
                string extension;
                Stream file;
                // Any parsed member other than Pdf yields the text report with a .txt extension.
                if (formatType != ReportFormatType.Pdf)
                {
                    extension = ".txt";
                    file = _reportFactory
                        .CreateReport<ITextReport>(_hostProuSettings, cloudCredentials, certificates, pulseSummaries, flexDiskServer,
                            vcCredentials, horizonCredentials, templates, rolePermissions, directoryService, users, userGroups, licenses, licenseInfo, _webServiceManager.Settings.GovMode, key, licenseServerContactInfo, appReg, backupSchedules)
                        .Run();
                }
                else
                {
                    extension = ".pdf";
                    file = _reportFactory
                        .CreateReport<IPdfReport>(_hostProuSettings, cloudCredentials, certificates, pulseSummaries, flexDiskServer,
                            vcCredentials, horizonCredentials, templates, rolePermissions, directoryService, users, userGroups, licenses, licenseInfo, _webServiceManager.Settings.GovMode, key, licenseServerContactInfo, appReg, backupSchedules)
                        .Run();
                }

                string hostName = EnvironmentUtility.HostName;
                // The host name is put into the file name and passed through CleanFilename before
                // the file is returned, for example "ProfileUnity-Settings-HOST.pdf".
                string outputFileName = FileUtility.CleanFilename(@"ProfileUnity-Settings-" + hostName + extension);
                return File(file, "application/octet-stream", outputFileName);
            }
            catch (Exception e)
            {
                // Any failure is logged and the action returns null instead of a file.
                _logger.Error(e, "Get set rpt");
            }

            return null;
        }

        /// <summary>
        /// Lists global variables for a grid, sorted by key when sorting is asked for and paged
        /// when rows is positive.
        /// </summary>
        [HttpGet("variables")]
        public WebMessage GetVariables([FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();

            try
            {
                //Variable Settings List Grid
                var setting = _hostProuSettings.GlobalVariable.Variables;
                SortedDictionary<string, string> variables = null;
                // A missing rows value becomes 0, which turns paging off and returns every
                // variable.
                int intRows = rows.GetValueOrDefault();

                //Do Sorting First
                if (sord.IsNotEmpty() && sidx.IsNotEmpty())
                {
                    // sidx only has to be present: sorting is always by variable name, ascending
                    // when sord starts with "a" in any case, descending otherwise by negating
                    // String.Compare.
                    variables = sord.StartsWith("a", StringComparison.InvariantCultureIgnoreCase)
                       ? new SortedDictionary<string, string>(setting, Comparer<string>.Create(String.Compare))
                       : new SortedDictionary<string, string>(setting, Comparer<string>.Create((x, y) => -1 * String.Compare(x, y)));
                }

                //Do Paging
                int intPage = Math.Max(1, page.GetValueOrDefault());
                // Without sorting, the variables keep the dictionary's own enumeration order.
                List<System.Collections.Generic.KeyValuePair<string, string>> resultSet = variables != null ? variables.ToList() : setting.ToList();
                if (intRows > 0)
                {
                    // The page number is at least 1, so rows=10, page=3 skips 20 entries and takes
                    // the next 10, and page=0 acts as page 1.
                    resultSet = resultSet.Skip(intRows * (intPage - 1)).Take(intRows).ToList();
                }

                // The total given to the grid is the full variable count, not the size of this
                // page.
                message.Tag = WrapGridResults(resultSet, intRows, intPage, _hostProuSettings.GlobalVariable.Variables.Count);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Lists profile disk group settings for a grid, with optional sorting by one column and
        /// paging.
        /// </summary>
        [HttpGet("profilediskassignments")]
        public WebMessage GetProfileDiskAssignments([FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();

            try
            {
                // The list is copied, so the reordering and paging below leave the stored group
                // settings untouched.
                List<IProfileDiskGroupSettings> resultset = _hostProuSettings.ProfileDisk.GroupSettings.ToList();
                int intRows = rows.GetValueOrDefault();

                //Do Paging
                int intPage = Math.Max(1, page.GetValueOrDefault());
                if (resultset != null)
                {
                    //Sort
                    if (sord.IsNotEmpty() && sidx.IsNotEmpty())
                    {
                        // Only sord exactly equal to "asc" sorts ascending; any other value, such
                        // as "ASC" or "desc", sorts descending.
                        switch (sidx)
                        {
                            case "AssignmentsView":
                                // Assignments are sorted by their names joined with commas, so a
                                // group assigned to "a" and "b" sorts on the string "a,b".
                                resultset = sord == "asc"
                                    ? resultset.OrderBy(pd => string.Join(",", pd.Assignments.Select(a => a.Name))).ToList()
                                    : resultset.OrderByDescending(pd => string.Join(",", pd.Assignments.Select(a => a.Name))).ToList();
                                break;

                            case "Path":
                                resultset = sord == "asc"
                                    ? resultset.OrderBy(pd => pd.Path).ToList()
                                    : resultset.OrderByDescending(pd => pd.Path).ToList();
                                break;

                            case "SecondaryPath":
                                resultset = sord == "asc"
                                    ? resultset.OrderBy(pd => pd.SecondaryPath).ToList()
                                    : resultset.OrderByDescending(pd => pd.SecondaryPath).ToList();
                                break;

                            case "SizeInGb":
                                resultset = sord == "asc"
                                    ? resultset.OrderBy(pd => pd.SizeInGb).ToList()
                                    : resultset.OrderByDescending(pd => pd.SizeInGb).ToList();
                                break;

                            case "EnableCompression":
                                resultset = sord == "asc"
                                    ? resultset.OrderBy(pd => pd.EnableCompression).ToList()
                                    : resultset.OrderByDescending(pd => pd.EnableCompression).ToList();
                                break;

                            case "EnableMultiSession":
                                resultset = sord == "asc"
                                    ? resultset.OrderBy(pd => pd.EnableMultiSession).ToList()
                                    : resultset.OrderByDescending(pd => pd.EnableMultiSession).ToList();
                                break;

                            // An unknown column is logged and the list keeps its stored order.
                            default:
                                _logger.Error("Can't sort ProfileDiskAssignments by " + sidx);
                                break;
                        }
                    }

                    //Now do paging
                    if (intRows > 0)
                    {
                        // Same paging as the variables grid: rows=5, page=2 gives entries 6 to 10.
                        resultset = resultset.Skip(intRows * (intPage - 1)).Take(intRows).ToList();
                    }
                }

                // The grid total is the count of all stored group settings.
                message.Tag = WrapGridResults(resultset, intRows, intPage, _hostProuSettings.ProfileDisk.GroupSettings.Count);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Lists path override settings for a grid, paged when rows is positive.
        /// </summary>
        [HttpGet("pathoverrides")]
        public WebMessage GetPathOverrides([FromQuery] int? rows, [FromQuery] int? page)
        {
            var message = CreateSuccessMessage();

            try
            {
                var setting = _hostProuSettings.PathOverrides.OverrideSettings;
                // The total is counted before paging, so it covers every override.
                long count = setting.Count();
                int intRows = rows.GetValueOrDefault();
                var intPage = Math.Max(1, page.GetValueOrDefault());
                // A page below 1 is treated as page 1 for the skip.
                if (intRows > 0)
                {
                    setting = setting.Skip(intRows * (intPage - 1)).Take(intRows).ToList();
                }

                // Unlike the other grids, the raw nullable rows and page values go to
                // WrapGridResults.
                message.Tag = WrapGridResults(setting, rows, page, count);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Stores a key-value entry for the current user and returns the value as stored.
        /// </summary>
        [HttpPost("keyvalue")]
        public WebMessage PostKeyValue([FromBody] KeyValue keyValue)
        {
            RequiresAdmin();
            var message = CreateSuccessMessage("Key Value has been set.");

            try
            {
                message.Tag = _keyValueManager.SetByKey(CurrentUserId(), keyValue.Key, keyValue.Value).Value;
            }
            catch (EntityValidationException e)
            {
                // Validation failures are sent back as one message, with their errors joined by
                // commas.
                message = CreateErrorMessage(string.Join(", ", e.Exceptions));
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Sets the role service account from a JSON body with username and password, or clears it
        /// when username is empty.
        /// </summary>
        [HttpPost("serviceaccount")]
        public WebMessage PostServiceAccount()
        {
            RequiresAdmin();
            WebMessage message;

            try
            {
                // The body is parsed into a dynamic object, so a missing username or password
                // field reads as null.
                dynamic body = Request.Body.ReadToString().ParseJson<ExpandoObject>();
                string username = body.username;
                string password = body.password;

                // A non-empty username means set the account; an empty or missing one means turn
                // it off.
                if (username.IsNotEmpty())
                {
                    // This return comes before Save, so a username without a password leaves the
                    // stored account unchanged.
                    if (password.IsEmpty())
                    {
                        return CreateAlertMessage("Role Service Account needs a password.");
                    }

                    // Validate new service account against assigned permissions, before trying a save operation.
                    IWindowsCredentials manualCredentials = _windowsCredentialValidationService.GetCredentials(username, password);
                    // The lookup uses the credentials just given, so a username or password Active
                    // Directory does not accept fails here, before anything is saved.
                    IUser activeDirectoryUser = _activeDirectoryManager.GetUserByUsername(manualCredentials.Username, "", true, manualCredentials);
                    // The exception is turned into an error message by the catch below.
                    if (activeDirectoryUser == null) throw new UserAccessDeniedException("User not found.");

                    var uname = activeDirectoryUser.Email;
                    // The account name is the user's e-mail when there is one, otherwise the
                    // directory account name, lowercased.
                    string account = (uname.IsEmpty() ? activeDirectoryUser.AccountName : uname).ToLower();

                    // Users are matched on their lowercased name, so stored names that differ only
                    // in case still match.
                    User existing = _userManager.GetByField(CurrentUserId(), Builders<User>.Filter.Where(u => u.Name.ToLower() == account));

                    // When the e-mail finds no user, the directory account name is tried next.
                    if (existing == null && account == uname?.ToLower())
                    {
                        _logger.Info($"User was not found in ProU database: {account}");

                        account = activeDirectoryUser.AccountName.ToLower();
                        User existingWithOldName = _userManager.GetByField(CurrentUserId(), Builders<User>.Filter.Where(u => u.Name.ToLower() == account));

                        // A user found under the account name is taken over only when it is linked
                        // to LDAP; otherwise existing stays null and a new user is created below.
                        if (existingWithOldName != null)
                        {
                            if (existingWithOldName.LinkToLdap) // if user supposed to be linked, respect it
                            {
                                existing = existingWithOldName;
                            }
                        }
                    }

                    // A new user is created from the directory entry only when no matching user
                    // was found.
                    if (existing == null)
                        _userManager.CreateUser(null, activeDirectoryUser, true);

                    // The password goes through SetPassword rather than being assigned directly.
                    _hostProuSettings.Role.Username = account;
                    _hostProuSettings.Role.SetPassword(password);

                    message = CreateSuccessMessage("Role Service Account has been set.");
                }
                else
                {
                    // Clearing the account empties the stored username and password but leaves its
                    // user record in place.
                    _hostProuSettings.Role.Username = "";
                    _hostProuSettings.Role.SetPassword(null);
                    message = CreateSuccessMessage("Role Service Account has been disabled. However, this user can still log in. You will have to remove manually from the user table.");
                }

                // Both branches reach this save; the early return for a missing password does not.
                _logger.Info("*** SAVING SETTINGS ***");
                _hostProuSettings.Save();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Saves the whole settings form. Every section the body carries is copied onto the stored
        /// settings, except the service account, which has its own route.
        /// </summary>
        [HttpPost("")]
        public WebMessage PostSettings()
        {
            // Changes stored settings, so the admin role is required.
            RequiresAdmin();
            var message = CreateSuccessMessage(Res.WmSettingsHaveBeenUpdated);

            try
            {
                // The body is read as a write proxy, where each section may be left out.
                var settings = Request.Body.ReadToString().ParseJson<ProuSettingsWriteProxy>();

                // All checks run before anything changes; with any error, the list goes back as
                // the Tag of an invalid-form message and nothing is saved. The body needs its Web
                // and Logging sections, because these checks read them.
                var errorMessages = ValidateConfiguration(settings);
                if (errorMessages.Any())
                {
                    message = CreateInvalidFormMessage(Res.WmCouldNotUpdateSettings);
                    message.Tag = errorMessages;
                    return message;
                }

                // The cluster's node list carries this node's address with its port, so it is
                // rewritten before the new port is saved.
                if (_hostProuSettings.Web.Port != settings.Web.Port)
                {
                    _clusterModeManager.ChangeClusterPort(settings.Web.Port);
                }

                // The FlexDisk toggle is handled before Miscellaneous is mapped, because
                // HandleTogglingFlexDisk compares the stored hide flag with the posted one, and
                // mapping first would overwrite the stored flag.
                string flexDiskMessage = settings.Miscellaneous == null ? string.Empty : HandleTogglingFlexDisk(settings.Miscellaneous.HideFlexDiskManagement);

                // Each section is copied onto its stored counterpart; sections the body leaves out
                // are skipped by MapSection.
                MapSection(settings.ActiveDirectory, _hostProuSettings.ActiveDirectory);
                MapSection(settings.Audit, _hostProuSettings.Audit);
                MapSection(settings.Inventory, _hostProuSettings.Inventory);
                MapSection(settings.License, _hostProuSettings.License);
                MapSection(settings.Logging, _hostProuSettings.Logging);
                MapSection(settings.MessageQueuing, _hostProuSettings.MessageQueuing);
                // The form gets the SMTP password masked: the mask sent back keeps the stored
                // password, any other value is a new password and is stored encrypted.
                string smtpPassword = _hostProuSettings.Notification.SmtpPassword;
                // The stored password was captured on the line before, because mapping this
                // section overwrites it with whatever the form sent.
                MapSection(settings.Notification, _hostProuSettings.Notification);
                // With the Notification section left out, neither branch runs and the stored
                // password stays as it was.
                if (settings.Notification != null && settings.Notification.SmtpPassword == SMTP_PASSWORD_MASK)
                    _hostProuSettings.Notification.SmtpPassword = smtpPassword;
                else if (settings.Notification != null)
                    _hostProuSettings.Notification.SetSmtpPassword(settings.Notification.SmtpPassword);
                MapSection(settings.ProfileDisk, _hostProuSettings.ProfileDisk);
                MapSection(settings.PathOverrides, _hostProuSettings.PathOverrides);
                MapSection(settings.Retention, _hostProuSettings.Retention);
                MapSection(settings.Web, _hostProuSettings.Web);
                MapSection(settings.Report, _hostProuSettings.Report);
                MapSection(settings.AvdAppAttach, _hostProuSettings.AvdAppAttach);
                MapSection(settings.Miscellaneous, _hostProuSettings.Miscellaneous);

                _logger.Info("*** SAVING SETTINGS ***");
                // The initial-post flag goes to Save, so a save started through
                // PostSettingsInitial can be told apart from a normal one.
                _hostProuSettings.Save(true, false, initialSettingsPost);

                // A FlexDisk start failure turns the reply into an alert, although the settings
                // are already saved.
                if (flexDiskMessage.IsNotEmpty())
                {
                    message = CreateAlertMessage(flexDiskMessage);
                }

                // The refreshed settings are attached in both the success and alert cases.
                message.Tag = GetSettingsProxy();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Runs the full settings save with the initial-post flag set, so both Save and Refresh
        /// receive it as true.
        /// </summary>
        [HttpPost("initial")]
        public WebMessage PostSettingsInitial()
        {
            initialSettingsPost = true;
            var result = PostSettings();
            // The flag is reset once PostSettings returns; PostSettings catches its own
            // exceptions, so the result still comes back here.
            initialSettingsPost = false;
            return result;
        }

        /// <summary>
        /// Saves one named settings section from the body; only the profile disk section has a
        /// handler.
        /// </summary>
        [HttpPost("{setting}")]
        public WebMessage PostSetting([FromRoute] string setting)
        {
            RequiresAdmin();
            var message = CreateSuccessMessage(Res.WmSettingsHaveBeenUpdated);

            try
            {
                if (setting.IsEmpty())
                {
                    throw new SettingsException("Setting name not set.");
                }

                string body = Request.Body.ReadToString();

                // The section name is matched without regard to case, so "ProfileDisk" and
                // "profiledisk" both work.
                switch (setting.ToLower())
                {
                    // Only the profile disk section is saved, not the whole settings object.
                    case "profiledisk":
                        //Do this via direct settings using the proxy classe for the complicated structures
                        ProfileDiskSettingsProxy profileDiskSettingsProxy = body.ParseJson<ProfileDiskSettingsProxy>();
                        profileDiskSettingsProxy.MapTo(_hostProuSettings.ProfileDisk);
                        _hostProuSettings.ProfileDisk.Save();
                        break;
                    // Other names throw NotImplementedException, which the catch below turns into
                    // an error message.
                    default:
                        _logger.Info($"Handler for setting ({setting}) not implemented.");
                        throw new NotImplementedException();
                }

                message.Tag = GetSettingsProxy();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Sets a single property of one section, taking the value from the query string or, if
        /// that is empty, from the body as JSON.
        /// </summary>
        [HttpPost("{setting}/{property}")]
        public object PostSettingProperty([FromRoute] string setting, [FromRoute] string property, [FromQuery] string value)
        {
            RequiresAdmin();
            var message = CreateSuccessMessage(Res.WmSettingsHaveBeenUpdated);

            try
            {
                // Marks the value as coming from the body, so GetValueAsType parses it as JSON for
                // the property's type.
                bool valueAsObject = false;
                if (value.IsEmpty())
                {
                    value = Request.Body.ReadToString();
                    valueAsObject = true;
                }

                if (setting.IsEmpty())
                    throw new SettingsException("Setting name not set.");

                if (property.IsEmpty())
                    throw new SettingsException("Property name not set.");

                // An empty query value and an empty body both end here as a missing value.
                if (value.IsEmpty())
                    throw new SettingsException("Value not set.");

                // Failures while reading, converting, setting or saving answer 405 instead of an
                // error message.
                try
                {
                    // The current property value is fetched so its runtime type can drive the
                    // conversion.
                    object settingValue = _hostProuSettings.GetPropertyValueByString(setting);
                    object propertyValue = settingValue.GetPropertyValueByString(property);

                    // Example: POST web/port?value=8443, when the port is an int, converts the
                    // string "8443" with Convert.ChangeType to the int 8443.
                    object valueAsType = GetValueAsType(ref propertyValue, value, valueAsObject);

                    // The property is set by reflection on the section object, and the whole
                    // settings object is saved afterwards.
                    SetSettingProperty(settingValue, property, valueAsType);

                    _logger.Info("*** SAVING SETTINGS ***");
                    _hostProuSettings.Save();
                }
                catch (Exception e)
                {
                    _logger.Debug("Setting issue: {0}", e.Message);
                    // The reason is logged only at debug level; the caller just sees 405.
                    return StatusCode((int)HttpStatusCode.MethodNotAllowed);
                }
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Adds a global variable or replaces its value, keeping the stored spelling of an existing
        /// name.
        /// </summary>
        [HttpPost("variables/{variable}")]
        public WebMessage PostVariable([FromRoute] string variable, [FromQuery] string value)
        {
            RequiresAdmin();
            var message = CreateSuccessMessage();

            // An empty name is rejected before anything is touched.
            if (variable.IsEmpty())
                return CreateAlertMessage("Variable provided not correct.");

            try
            {
                variable = variable.Trim();

                // The name is matched without regard to case against the stored names.
                var removeItem = _hostProuSettings.GlobalVariable.Variables.FirstOrDefault(v => v.Key.ToLower().Equals(variable, StringComparison.InvariantCultureIgnoreCase));
                if (removeItem.Key != null)
                {
                    // With "Path" stored and "PATH" posted, the entry stays under "Path" and only
                    // its value changes.
                    variable = removeItem.Key;
                    _hostProuSettings.GlobalVariable.Variables.Remove(removeItem.Key);
                }

                // Remove and then Add is used, so the dictionary's Add never meets a key that
                // already exists.
                _hostProuSettings.GlobalVariable.Variables.Add(variable, value);
                _logger.Info("*** SAVING SETTINGS ***");
                // Only the global variable section is saved.
                _hostProuSettings.GlobalVariable.Save();
                message.Tag = GetSettingsProxy();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Replaces the path override settings with the posted proxy and saves that section alone.
        /// </summary>
        [HttpPost("pathoverrides")]
        public WebMessage PostPathOverride()
        {
            RequiresAdmin();
            var message = CreateSuccessMessage();

            try
            {
                PathOverrideSettingsProxy proxy = Request.Body.ReadToString().ParseJson<PathOverrideSettingsProxy>();
                // MapTo writes onto the stored path overrides; its return value is not needed.
                object _ = proxy.MapTo(_hostProuSettings.PathOverrides);
                _logger.Info("*** SAVING SETTINGS ***");
                _hostProuSettings.PathOverrides.Save();

                message.Tag = GetSettingsProxy();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Copies one posted section onto the stored one through MapTo.
        /// </summary>
        private static void MapSection(object proxy, object setting)
        {
            // A section the body leaves out keeps its stored values.
            if (proxy != null) proxy.MapTo(setting);
        }

        /// <summary>
        /// Returns an HTML message when turning FlexDisk management back on cannot start its
        /// service, and an empty string in every other case.
        /// </summary>
        private string HandleTogglingFlexDisk(bool proposedHideFlexDiskManagementFlag)
        {
            // If we're changing from hide to show for FlexDisk...we need to attempt to start the service (for setups between 1.5.0.1 and 1.6.0.0 that hid it).
            if (_hostProuSettings.Miscellaneous.HideFlexDiskManagement && !proposedHideFlexDiskManagementFlag)
            {
                // First the service's start mode is set to delayed automatic; its output is not
                // checked.
                IScCommand command = _commandFactory.CreateScCommand();
                command.ConfigStartMode_AutomaticDelayed(FLEXDISK_SERVICE_NAME);
                command.Run();

                // A new command object is created for the start step instead of reusing the first
                // one.
                command = _commandFactory.CreateScCommand();
                command.Start(FLEXDISK_SERVICE_NAME);
                // ExpectOutput makes Run return the command's output text, which is checked below.
                string output = command.ExpectOutput(LogLevel.Error).Run();
                // Only output containing "1060" is reported as a failure; any other output is
                // treated as a success.
                if (output.Contains("1060"))
                {
                    _logger.Error($"Unable to start FlexDisk service: {output}");

                    string theMessage = "Unable to start FlexDisk service:";
                    theMessage += "<br><br>";
                    theMessage += output;
                    theMessage += "<br><br>";
                    theMessage += "To fix this, execute the following commands from an elevated command prompt (on the ProU server):";
                    theMessage += "<br><br>";
                    theMessage += "sc create FlexDiskService binPath= \"C:\\Program Files(x86)\\Renvetor Labs\\ProfileUnity\\FlexDisk\\FlexDiskService.exe\" start= delayed-auto " + "DisplayName= \"Renvetor Labs FlexDisk Service\"";
                    theMessage += "<br>";
                    theMessage += "sc start FlexDiskService";

                    // The message is HTML, with <br> line breaks, and holds the sc output followed
                    // by the commands to create and start the service by hand.
                    return theMessage;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts a string value to the runtime type of the current property value and also
        /// writes the result back through the ref parameter.
        /// </summary>
        private TType GetValueAsType<TType>(ref TType property, object value, bool valueAsObject) where TType : class
        {
            if (value == null)
                return null;

            // The target type comes from the current value's runtime type, not from the property
            // declaration.
            Type propertyType = property.GetType();
            if (valueAsObject)
            {
                // A body value arrives as a JSON string and is first parsed into the property's
                // type.
                string valueAsString = value as string;

                value = valueAsString.ParseJson(propertyType);
            }

            // Convert.ChangeType turns a query string such as "true" into a bool when the property
            // holds a bool; for a value parsed from JSON, it is already of the target type.
            TType valueAsType = (TType)Convert.ChangeType(value, propertyType);
            return property = valueAsType ??
                              throw new SettingsException("Value does not match property type.");
        }

        /// <summary>
        /// Refreshes the stored settings and maps them to the read proxy sent to the client, adding
        /// the certificate details, the local node address and the HA flag.
        /// </summary>
        private ProuSettingsReadProxy GetSettingsProxy()
        {
            // The restart request arrives as a "_restart" cookie with value "true".
            bool restart = Request.Cookies.Any(x => x.Key == "_restart" && x.Value == "true");
            // The cookie is deleted on every call, so a restart request is used by one refresh
            // only.
            Response.Cookies.Delete("_restart");

            // Refresh gets the restart request and the initial-post flag before the settings are
            // mapped, so the proxy shows the refreshed values.
            _hostProuSettings.Refresh(true, restart, initialSettingsPost);

            // Mapping to the read proxy happens after the refresh, so the values sent are the ones
            // Refresh leaves in place.
            ProuSettingsReadProxy proxy = _hostProuSettings.MapTo<ProuSettingsReadProxy>();
            X509Certificate2 certificate = _certificateManager.CurrentCertificate;
            // The certificate manager answers null while the web certificate is not in the store;
            // the certificate fields then stay empty.
            if (certificate != null)
            {
                // The current certificate's thumbprint, issuer, subject and validity dates fill
                // the web section.
                proxy.Web.CurrentCertificateHash = certificate.Thumbprint;
                proxy.Web.CurrentCertificateIssuer = certificate.IssuerName.Name;
                proxy.Web.CurrentCertificateSubject = certificate.Subject;
                proxy.Web.CurrentCertificateNotBefore = certificate.NotBefore;
                proxy.Web.CurrentCertificateNotAfter = certificate.NotAfter;
                // A SHA-256 fingerprint is added as a hex string next to the thumbprint.
                proxy.Web.CurrentCertificateSha256Fingerprint = certificate.GetCertHashString(HashAlgorithmName.SHA256);
            }
            // The local node is this server's base URI as text.
            proxy.LocalNode = _webServiceManager.BaseUri.ToString();
            // HA mode shows as enabled whenever a cluster configuration is stored.
            proxy.EnableHaMode = _hostProuSettings.Cluster.ClusterConfiguration != null;
            // The SMTP password stays on the server; a stored one is sent as the mask.
            if (proxy.Notification != null && proxy.Notification.SmtpPassword.IsNotEmpty())
                proxy.Notification.SmtpPassword = SMTP_PASSWORD_MASK;
            return proxy;
        }

        /// <summary>
        /// Sets a public instance property of a section, matching its name without regard to case.
        /// </summary>
        private void SetSettingProperty(object setting, string property, object valueAsType)
        {
            // "port", "Port" and "PORT" all find the same property.
            PropertyInfo propertyInfo = setting.GetType()
                .GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

            // An unknown property name changes nothing and throws nothing, so the caller still
            // saves and reports success.
            if (propertyInfo != null)
                propertyInfo.SetValue(setting, valueAsType);
        }

        /// <summary>
        /// Runs each check on the posted web and logging values and collects their messages instead
        /// of stopping at the first one.
        /// </summary>
        private IList<string> ValidateConfiguration(ProuSettingsWriteProxy settings)
        {
            var errorMessages = new List<string>();

            // The two port checks run only when the posted port differs from the stored one, so an
            // unchanged port is never checked.
            if (_hostProuSettings.Web.Port != settings.Web.Port)
            {
                try
                {
                    _hostProuSettings.Web.ValidatePort(settings.Web.Port);
                }
                catch (Exception ex)
                {
                    errorMessages.Add(ex.Message);
                }

                try
                {
                    _hostProuSettings.Web.ValidateAvailablePort(settings.Web.Port);
                }
                catch (Exception ex)
                {
                    errorMessages.Add(ex.Message);
                }
            }

            // Each check has its own try block, so one failure does not skip the checks after it.
            try
            {
                _hostProuSettings.Web.ValidateAuthenticationMode(settings.Web.AuthenticationMode);
            }
            catch (Exception ex)
            {
                errorMessages.Add(ex.Message);
            }

            try
            {
                _hostProuSettings.Web.ValidateEnableSsl(settings.Web.EnableSsl);
            }
            catch (Exception ex)
            {
                errorMessages.Add(ex.Message);
            }

            try
            {
                _hostProuSettings.Web.ValidateWebSessionTimeoutInMinutes(settings.Web.WebSessionTimeoutInMinutes);
            }
            catch (Exception ex)
            {
                errorMessages.Add(ex.Message);
            }

            try
            {
                _hostProuSettings.Web.ValidateConfigLockTimeoutInMinutes(settings.Web.ConfigLockTimeoutInMinutes);
            }
            catch (Exception ex)
            {
                errorMessages.Add(ex.Message);
            }

            try
            {
                _hostProuSettings.Logging.ValidateLogLevel(settings.Logging.Level);
            }
            catch (Exception ex)
            {
                errorMessages.Add(ex.Message);
            }

            try
            {
                _hostProuSettings.Logging.ValidateLogPath(settings.Logging.Path);
            }
            catch (Exception ex)
            {
                errorMessages.Add(ex.Message);
            }

            // An empty list means the posted settings passed every check.
            return errorMessages;
        }
    }
}
