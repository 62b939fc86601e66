/*
 * Exposes the server settings API under the server/setting base path. Authenticated clients can
 * read and change the host settings, global variables, per-user key/value pairs, profile disk
 * assignments, path overrides and the role service account, and can download a settings report.
 * Each route sends its handler through RerouteOrRun, and most handlers turn caught exceptions into
 * an error WebMessage. Changes go into the shared _hostProuSettings object and are persisted by
 * Save, either on the whole object or on one section, after which many handlers return a fresh
 * read proxy from GetSettingsProxy. Grid endpoints page and sort with the Page, Rows, SortBy and
 * SortOrder values and wrap their results with WrapGridResults.
 */
using ProfileUnity.Cloud.Azure;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.APIGateway.Cluster;
using ProfileUnity.Public.Constants;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.LicenseServerManager;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.ProfileDisk;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Web.Modules.Main.Api;
using ProfileUnity.Web.Server.Proxies;
using ProfileUnity.WindowsManagement.Winrm.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using ProfileUnity.Localization.Properties;
using Nancy;
using Nancy.Extensions;
using Nancy.IO;
using Nancy.ModelBinding;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    public partial class SettingModule : AuthenticatedApiModule
    {
        #region Constants

        /// <summary>
        /// Service name passed to both sc commands in HandleTogglingFlexDisk, first to set its
        /// start mode and then to start it.
        /// </summary>
        private const string FLEXDISK_SERVICE_NAME = "FlexDiskService";

        #endregion

        #region Fields

        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly ICertificateManager _certificateManager;
        private readonly IClusterModeManager _clusterModeManager;
        private readonly IClusterProuSettings _clusterProuSettings;
        private readonly IHostProuSettings _hostProuSettings;
        private readonly IImpersonationFactory _impersonationFactory;
        private readonly IKeyValueManager _keyValueManager;
        private readonly IHeartBeatMonitor _heartBeatMonitor;
        private readonly IFlexDiskServerManager _flexDiskServerManager;
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly ITemplateManager _templateManager;
        private readonly IReportFactory _reportFactory;
        private readonly ILicenseServerManager _licenseServerManager;
        private readonly IFirewallManager _firewallManager;
        private readonly IMongoConnectionStringBuilder _mongoConnectionStringBuilder;
        private readonly IProuMongoDbHelpers _prouMongoDbHelpers;
        private readonly IUserManager _userManager;
        private readonly ICloudCredentialManager _cloudCredentialManager;
        private readonly IWindowsCredentialValidationService _windowsCredentialValidationService;
        private readonly ICommandFactory _commandFactory;
        private readonly IAzureCommon _azureCommon;
        /// <summary>
        /// True only while PostSettingsInitial runs PostSettings, so that GetSettingsProxy can pass
        /// the initial state to Refresh; it is reset to false right afterwards.
        /// </summary>
        private bool initialSettingsPost = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Receives every dependency by injection, passes the shared ones to the base module with
        /// the server/setting route prefix, keeps the rest in fields and registers the route table.
        /// </summary>
        public SettingModule(
            ILogManager logManager, 
            IWebMessageFactory webMessageFactory, 
            IWebServiceManager webServiceManager, 
            ISessionManager sessionManager, 
            IProuDatabaseManager prouDatabaseManager, 
            IRoleManager roleManager, 
            IHostProuSettings hostProuSettings, 
            IClusterProuSettings clusterProuSettings, 
            IClusterModeManager clusterModeManager, 
            ICertificateManager certificateManager, 
            IMongoConnectionStringBuilder mongoConnectionStringBuilder, 
            IProuMongoDbHelpers prouMongoDbHelpers, 
            IImpersonationFactory impersonationFactory, 
            IWindowsCredentialValidationService windowsCredentialValidationService, 
            IActiveDirectoryManager activeDirectoryManager, 
            IUserManager userManager, 
            ICloudCredentialManager cloudCredentialManager, 
            IKeyValueManager keyValueManager, 
            ILicenseManager licenseManager, 
            ILicenseServerManager licenseServerManager, 
            IHeartBeatMonitor heartBeatMonitor, 
            IFlexDiskServerManager flexDiskServerManager, 
            IFlexDiskManager flexDiskManager, 
            ITemplateManager templateManager,
            IReportFactory reportFactory,
            ICommandFactory commandFactory,
            IAzureCommon azureCommon,
            IFirewallManager firewallManager
        
        ) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager,
            licenseManager, prouMongoDbHelpers, "server/setting")
        {
            this._hostProuSettings = hostProuSettings;
            this._clusterProuSettings = clusterProuSettings;
            this._clusterModeManager = clusterModeManager;
            this._certificateManager = certificateManager;
            this._mongoConnectionStringBuilder = mongoConnectionStringBuilder;
            this._prouMongoDbHelpers = prouMongoDbHelpers;
            this._impersonationFactory = impersonationFactory;
            this._windowsCredentialValidationService = windowsCredentialValidationService;
            this._activeDirectoryManager = activeDirectoryManager;
            this._userManager = userManager;
            this._cloudCredentialManager = cloudCredentialManager;
            this._keyValueManager = keyValueManager;
            this._heartBeatMonitor = heartBeatMonitor;
            this._flexDiskServerManager = flexDiskServerManager;
            this._flexDiskManager = flexDiskManager;
            this._templateManager = templateManager;
            this._reportFactory = reportFactory;
            this._commandFactory = commandFactory;
            this._azureCommon = azureCommon;
            this._licenseServerManager = licenseServerManager;
            _firewallManager = firewallManager;

            // Every route is wrapped in RerouteOrRun. Handlers that take route captures receive
            // the dynamic parameter bag o, whose member names match the names in braces in the
            // pattern.
            Delete["variables/{variable}"] = o => RerouteOrRun(() => DeleteVariable(o));
            Delete["keyvalue/{key}"] = o => RerouteOrRun(() => DeleteKeyValue(o));
            Get[""] = o => RerouteOrRun(GetSettings);
            Get["keyvalue/{key}"] = o => RerouteOrRun(() => GetKeyValue(o));
            Get["variables"] = o => RerouteOrRun(GetVariables);
            Get["profilediskassignments"] = o => RerouteOrRun(GetProfileDiskAssignments);
            Get["pathoverrides"] = o => RerouteOrRun(GetPathOverrides);
            // This pattern captures any first segment plus an optional second one. Nancy scores
            // literal segments above captures, so paths such as variables, pathoverrides or
            // serviceaccount/validate still reach their own handlers.
            Get["{setting}/{property?}"] = o => RerouteOrRun(() => GetSetting(o));
            Get["serviceaccount/validate"] = o => RerouteOrRun(GetServiceAccountValidate);
            Get["report/{format}"] = o => RerouteOrRun(() => GetSettingsReport(o));
            Get["serviceac"] = o => RerouteOrRun(GetServiceAccount);


            // The empty path posts the full settings, initial posts them with the initial flag
            // set, and the {setting} forms update one section or one property.
            Post[""] = o => RerouteOrRun(PostSettings);
            Post["initial"] = o => RerouteOrRun(PostSettingsInitial);
            Post["{setting}"] = o => RerouteOrRun(() => PostSetting(o));
            Post["{setting}/{property}"] = o => RerouteOrRun(() => PostSettingProperty(o));
            Post["keyvalue"] = o => RerouteOrRun(() => PostKeyValue());
            Post["variables/{variable}"] = o => RerouteOrRun(() => PostVariable(o));
            Post["pathoverrides"] = o => RerouteOrRun(() => PostPathOverride(o));
            Post["serviceaccount"] = o => RerouteOrRun(PostServiceAccount);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Removes a global variable matched by name without regard to case, saves all settings and
        /// returns the refreshed settings proxy in Tag. A name with no match still returns success,
        /// but without a Tag and without a save.
        /// </summary>
        private object DeleteVariable(dynamic o)
        {
            WebMessage message = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();
                string variable = ((string)o.variable).Trim();

                // Variables is a string dictionary, so FirstOrDefault yields a default pair with a
                // null Key when nothing matches, and the null check below relies on that. Example:
                // a request for " homedir " is trimmed and then matches a stored key "HomeDir".
                var removeItem = _hostProuSettings.GlobalVariable.Variables.FirstOrDefault(v => 
                    v.Key.ToLower().Equals(variable, StringComparison.InvariantCultureIgnoreCase));

                if (removeItem.Key != null)
                {
                    _hostProuSettings.GlobalVariable.Variables.Remove(removeItem.Key);
                    LogManager.Info("*** SAVING SETTINGS ***");
                    _hostProuSettings.Save();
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
        /// Deletes the current user's key/value entry for the trimmed key. A missing key is treated
        /// as already deleted and returns the plain success message.
        /// </summary>
        private object DeleteKeyValue(dynamic o)
        {
            WebMessage message = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();

                string key = ((string)o.key).Trim();

                var item = _keyValueManager.GetByKey(CurrentUserId, key, true);
                if (item == null)
                    return message;

                _keyValueManager.Delete(CurrentUserId, item.Id);

            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Returns the value stored under a key for the current user in Tag. The key is trimmed and
        /// lowered first, so surrounding spaces and letter case do not affect the lookup.
        /// </summary>
        private object GetKeyValue(dynamic o)
        {
            WebMessage message = CreateSuccessMessage();

            try
            {
                string key = ((string)o.key).Trim().ToLower();
                // The lowered key is compared with each entry in ReservedKeys using exact Equals.
                // A match throws, and the catch below turns that into an error message.
                if (Constants.Keys.ReservedKeys.Any(k => k.Equals(key)))
                {
                    throw new InvalidKeyValueException("Key cannot contain reserved word: " + key);
                }

                KeyValue item = _keyValueManager.GetByKey(CurrentUserId, key, true);
                if (item == null)
                {
                    // A missing key returns an alert message rather than an error, and Tag stays
                    // unset.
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
        /// When a service account is configured, returns the role settings serialized to JSON in
        /// Tag; otherwise it returns an info message.
        /// </summary>
        private object GetServiceAccount()
        {
            WebMessage message = CreateSuccessMessage();
            try
            {
                if (RoleManager.ServiceAccount == null)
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
        /// When a service account is configured, returns in Tag whatever ValidateServiceAccount
        /// produces when called with a null argument; otherwise it returns an info message.
        /// </summary>
        private object GetServiceAccountValidate()
        {
            WebMessage message = CreateSuccessMessage();

            try
            {
                if (RoleManager.ServiceAccount == null)
                    return CreateInfoMessage("Service credentials not provided.");

                message.Tag = RoleManager.ValidateServiceAccount(null);

            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Reads one settings section, or one property of that section, by name through
        /// GetPropertyValueByString and returns it as raw JSON rather than as a WebMessage.
        /// Example: GET server/setting/Web/Port first reads the Web section and then its Port
        /// value. An empty name or a failed lookup gives 405 Method Not Allowed, and the failure is
        /// logged only at debug level.
        /// </summary>
        private object GetSetting(dynamic o)
        {
            string name = o.setting;
            string property = o.property;

            if (name.IsEmpty())
                return HttpStatusCode.MethodNotAllowed;

            try
            {
                object setting = _hostProuSettings.GetPropertyValueByString(name);
                if (property.IsNotEmpty())
                {
                    setting = setting.GetPropertyValueByString(property);
                }
                return Response.AsJson(setting);

            }
            catch (Exception)
            {
                LogManager.Debug("Setting not found by name: " + name + "." + property);
            }

            return HttpStatusCode.MethodNotAllowed;
        }

        /// <summary>
        /// Returns the full settings read proxy in Tag. GetSettingsProxy refreshes the settings
        /// before mapping them.
        /// </summary>
        private object GetSettings()
        {
            WebMessage message = CreateSuccessMessage();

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
        /// Builds a settings report and returns it as a file download. It collects the FlexDisk
        /// server, cloud credentials, certificates from the localmachine/root store, cluster pulse
        /// summaries, templates, role permissions, licenses, license server contacts, proxy
        /// settings and the app registration, then passes them all to the report factory. Any
        /// failure is logged and the method returns null instead of a response.
        /// </summary>
        private object GetSettingsReport(dynamic o)
        {
            try
            {
                ThrowErrorIfNotAuthorized();

                string format = o.format;
                // Only the first FlexDisk server is used; when there is none, null is passed to
                // the report.
                FlexDiskServer flexDiskServer = _flexDiskServerManager.GetAll().FirstOrDefault();
                IList<CloudCredential> cloudCredentials = _cloudCredentialManager.GetAll(CurrentUserId);
                X509Certificate2[] certificates = _certificateManager.GetCertificates("localmachine", "root");
                IList<ICollection<IPulseSummary>> pulseSummaries = _heartBeatMonitor.GetClusterSummary();
                IList<IVcCredentials> vcCredentials;
                IList<IHorizonCredentials> horizonCredentials;
                // VirtualCenter and Horizon credentials come from the FlexDisk web client. If
                // either call throws, both fall back to empty lists so the report can still be
                // built.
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

                IList<Template> templates = _templateManager.GetAll(CurrentUserId);
                IList<RolePermission> rolePermissions = RoleManager.GetAll(CurrentUserId);
                IList<ILicense> licenses = LicenseManager.GetAll(null, out _);
                IList<LicenseServerContactAddress> licenseServerContactInfo = LicenseServerHelpers
                    .GetLicenseServersFromMongo(ProuDatabaseManager, LogManager).ToList();
                IList<ILicenseInfo> licenseInfo = LicenseManager.GetInfo();

                // Proxy settings are read as a typed entry with a null user id.
                ProxySettings key = _keyValueManager.GetByKey<ProxySettings>(null, "proxy-settings", false);

                // The app registration is looked up only when an AVD app attach client id is set.
                // Otherwise, or when the lookup returns null, appReg stays null.
                var appReg = string.IsNullOrEmpty(_hostProuSettings.AvdAppAttach.ClientId) ? null : _azureCommon.GetAppRegistrations(_hostProuSettings.AvdAppAttach.ClientId, false)?.FirstOrDefault();

                // The format is parsed without regard to case. Example: "PDF" parses to Pdf, and a
                // value that names no enum member also falls back to Pdf.
                if (!Enum.TryParse(format, true, out ReportFormatType formatType))
                {
                    formatType = ReportFormatType.Pdf;
                }

                string extension;
                Stream file;
                // Any parsed format other than Pdf produces the text report with a .txt extension;
                // both branches pass the same inputs.
                if (formatType != ReportFormatType.Pdf)
                {
                    extension = ".txt";
                    file = _reportFactory
                        .CreateReport<ITextReport>(_hostProuSettings, cloudCredentials, certificates, pulseSummaries, flexDiskServer,
                            vcCredentials, horizonCredentials, templates, rolePermissions, licenses, licenseInfo, WebServiceManager.Settings.GovMode, key, licenseServerContactInfo, appReg)
                        .Run();
                }
                else
                {
                    extension = ".pdf";
                    file = _reportFactory
                        .CreateReport<IPdfReport>(_hostProuSettings, cloudCredentials, certificates, pulseSummaries, flexDiskServer,
                            vcCredentials, horizonCredentials, templates, rolePermissions, licenses, licenseInfo, WebServiceManager.Settings.GovMode, key, licenseServerContactInfo, appReg)
                        .Run();
                }

                string hostName = EnvironmentUtility.HostName;
                // The download name joins the host name and the extension, and CleanFilename is
                // applied to the whole name.
                string outputFileName = (@"ProfileUnity-Settings-" + hostName + extension).CleanFilename();
                var response = Response.AsStream(file).AsDownload(outputFileName);
                return response;

            }
            catch (Exception e)
            {
                LogManager.Error(e, "Get set rpt");
            }

            return null;
        }

        /// <summary>
        /// Returns a page of global variables for the grid. Sorting is always by key: SortBy must
        /// be non-empty to turn sorting on, but its value is never read. A SortOrder that starts
        /// with "a" means ascending and any other value means descending. The total passed to
        /// WrapGridResults is the full variable count.
        /// </summary>
        private object GetVariables()
        {
            var message = CreateSuccessMessage();
            
            try
            {
                //Variable Settings List Grid
                var setting = _hostProuSettings.GlobalVariable.Variables;
                SortedDictionary<string, string> variables = null;

                //Do Sorting First
                if (SortOrder.IsNotEmpty() && SortBy.IsNotEmpty())
                {
                    // The descending comparer negates String.Compare, so both directions use the
                    // same culture-sensitive comparison.
                    variables = SortOrder.StartsWith("a", StringComparison.InvariantCultureIgnoreCase)
                       ? new SortedDictionary<string, string>(setting, Comparer<string>.Create(String.Compare))
                       : new SortedDictionary<string, string>(setting, Comparer<string>.Create((x, y) => -1 * String.Compare(x, y)));
                }

                //Do Paging
                int page = Math.Max(1, Page);
                // Page values below 1 have already been raised to 1. Without sorting, entries keep
                // the dictionary's own enumeration order.
                List<KeyValuePair<string, string>> resultSet = variables != null ? variables.ToList() : setting.ToList();
                // Rows of zero or less returns every entry. Example: with Rows 10 and Page 3, 20
                // entries are skipped and the next 10 are taken.
                if (Rows > 0)
                {
                    resultSet = resultSet.Skip(Rows * (page - 1)).Take(Rows).ToList();
                }

                message.Tag = WrapGridResults(resultSet, page, Rows, _hostProuSettings.GlobalVariable.Variables.Count);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Returns a page of profile disk group settings for the grid, optionally sorted by one of
        /// six column names. The total passed to WrapGridResults is the group count before paging.
        /// </summary>
        private object GetProfileDiskAssignments()
        {
            var message = CreateSuccessMessage();

            try
            {
                List<IProfileDiskGroupSettings> resultset =
                    _hostProuSettings.ProfileDisk.GroupSettings.ToList();

                //Do Paging
                int page = Math.Max(1, Page);
                if (resultset != null)
                {
                    //Sort
                    if (SortOrder.IsNotEmpty() && SortBy.IsNotEmpty())
                    {
                        // Only a SortOrder equal to "asc" sorts ascending; any other value,
                        // including "ASC", sorts descending. An unknown SortBy is logged, and the
                        // list keeps its stored order but is still paged.
                        switch (SortBy)
                        {
                            case "AssignmentsView":
                                // Groups are ordered by their assignment names joined with commas,
                                // so they compare by the first name and then the next. Example:
                                // "Admins,Users" sorts before "Users".
                                resultset = SortOrder == "asc"
                                    ? resultset.OrderBy(pd => string.Join(",", pd.Assignments.Select(a => a.Name))).ToList()
                                    : resultset.OrderByDescending(pd => string.Join(",", pd.Assignments.Select(a => a.Name))).ToList();
                                break;

                            case "Path":
                                resultset = SortOrder == "asc"
                                    ? resultset.OrderBy(pd => pd.Path).ToList()
                                    : resultset.OrderByDescending(pd => pd.Path).ToList();
                                break;

                            case "SecondaryPath":
                                resultset = SortOrder == "asc"
                                    ? resultset.OrderBy(pd => pd.SecondaryPath).ToList()
                                    : resultset.OrderByDescending(pd => pd.SecondaryPath).ToList();
                                break;

                            case "SizeInGb":
                                resultset = SortOrder == "asc"
                                    ? resultset.OrderBy(pd => pd.SizeInGb).ToList()
                                    : resultset.OrderByDescending(pd => pd.SizeInGb).ToList();
                                break;

                            case "EnableCompression":
                                resultset = SortOrder == "asc"
                                    ? resultset.OrderBy(pd => pd.EnableCompression).ToList()
                                    : resultset.OrderByDescending(pd => pd.EnableCompression).ToList();
                                break;

                            case "EnableMultiSession":
                                resultset = SortOrder == "asc"
                                    ? resultset.OrderBy(pd => pd.EnableMultiSession).ToList()
                                    : resultset.OrderByDescending(pd => pd.EnableMultiSession).ToList();
                                break;

                            default:
                                LogManager.Error("Can't sort ProfileDiskAssignments by " + SortBy);
                                break;
                        }
                    }

                    //Now do paging
                    if (Rows > 0)
                    {
                        // Same paging as the variables grid: Rows of zero or less keeps every
                        // entry, otherwise Rows × (page − 1) entries are skipped.
                        resultset = resultset.Skip(Rows * (page - 1)).Take(Rows).ToList();
                    }
                }

                message.Tag = WrapGridResults(resultset, page, Rows,
                    _hostProuSettings.ProfileDisk.GroupSettings.Count);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Returns a page of path override entries, using the count taken before paging as the
        /// total.
        /// </summary>
        private object GetPathOverrides()
        {
            var message = CreateSuccessMessage();

            try
            {
                var setting = _hostProuSettings.PathOverrides.OverrideSettings;
                long count = setting.Count();
                var page = Math.Max(1, Page);
                if (Rows > 0)
                {
                    setting = setting.Skip(Rows * (page - 1)).Take(Rows).ToList();
                }

                message.Tag = WrapGridResults(setting, Page, Rows, count);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Binds a KeyValue from the request, stores its value under its key for the current user
        /// and returns the stored value in Tag. Validation failures come back as one error message
        /// that lists each validation exception, separated by commas.
        /// </summary>
        private object PostKeyValue()
        {
            WebMessage message = CreateSuccessMessage("Key Value has been set.");

            try
            {
                ThrowErrorIfNotAuthorized();

                KeyValue keyValue = this.Bind(); 

                message.Tag = _keyValueManager.SetByKey(CurrentUserId, keyValue.Key, keyValue.Value).Value;
            }
            catch (EntityValidationException e)
            {
                message = CreateErrorMessage(string.Join(", ", e.Exceptions));
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Sets or clears the role service account from a JSON body with username and password. A
        /// non-empty username needs a password and must resolve to a directory user looked up with
        /// those same credentials. A matching ProU user is then found or created before the role
        /// username and password are stored. Settings are saved in both branches, but the alert for
        /// a missing password returns before any save.
        /// </summary>
        private object PostServiceAccount()
        {
            WebMessage message;

            try
            {
                ThrowErrorIfNotAuthorized();
                // The body becomes a dynamic ExpandoObject, so a missing username or password
                // member throws on access and ends up as an error message.
                dynamic body = ((string)Request.Body.AsString()).ParseJson<ExpandoObject>();
                string username = body.username;
                string password = body.password;

                if (username.IsNotEmpty())
                {
                    if (password.IsEmpty())
                    {
                        return CreateAlertMessage("Role Service Account needs a password.");
                    }

                    // Validate new service account against assigned permissions, before trying a save operation.
                    IWindowsCredentials manualCredentials = _windowsCredentialValidationService.GetCredentials(username, password);
                    IUser activeDirectoryUser = _activeDirectoryManager.GetUserByUsername(manualCredentials.Username, "", true, manualCredentials);
                    if (activeDirectoryUser == null) throw new UserAccessDeniedException("User not found.");

                    var uname = activeDirectoryUser.Email;
                    // The stored account name is the user's email in lower case when an email
                    // exists, otherwise the account name in lower case.
                    string account = (uname.IsEmpty() ? activeDirectoryUser.AccountName : uname).ToLower();
                    
                    User existing = _userManager.GetByField(CurrentUserId, u => u.Name.ToLower() == account);

                    // When no user is stored under the email, the lookup is retried under the
                    // account name, and that entry is reused only if LinkToLdap is set. In this
                    // branch account now holds the account name, and that is the value stored as
                    // the role username below.
                    if (existing == null && account == uname?.ToLower())
                    {
                        LogManager.Info($"User was not found in ProU database: {account}");

                        account = activeDirectoryUser.AccountName.ToLower();
                        User existingWithOldName = _userManager.GetByField(CurrentUserId, u => u.Name.ToLower() == account);

                        if (existingWithOldName != null)
                        {
                            if (existingWithOldName.LinkToLdap) // if user supposed to be linked, respect it
                            {
                                existing = existingWithOldName;
                            }
                        }
                    }


                    // With no matching user settled on, a new user is created from the directory
                    // record.
                    if (existing == null)
                        _userManager.CreateUser(null, activeDirectoryUser,true);

                    _hostProuSettings.Role.Username = account;
                    _hostProuSettings.Role.SetPassword(password);

                    message = CreateSuccessMessage("Role Service Account has been set.");
                }
                else
                {
                    // Clearing stores an empty username and a null password; the message warns
                    // that the ProU user record is not removed.
                    _hostProuSettings.Role.Username = "";
                    _hostProuSettings.Role.SetPassword(null);
                    message = CreateSuccessMessage("Role Service Account has been disabled. However, this user can still log in. You will have to remove manually from the user table.");
                }

                LogManager.Info("*** SAVING SETTINGS ***");
                _hostProuSettings.Save();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Replaces one settings section from a JSON body. Only profiledisk is handled: the body is
        /// parsed into a ProfileDiskSettingsProxy, mapped onto the live ProfileDisk section, and
        /// only that section is saved. Any other name is logged and throws NotImplementedException,
        /// which reaches the client as an error message.
        /// </summary>
        private object PostSetting(dynamic o)
        {
            var message = CreateSuccessMessage(Res.WmSettingsHaveBeenUpdated);

            try
            {
                ThrowErrorIfNotAuthorized();

                string name = o.setting;
                if (name.IsEmpty())
                {
                    throw new SettingsException("Setting name not set.");
                }

                string body = Request.Body.ReadToString();

                // Section names are matched after ToLower, so both ProfileDisk and profiledisk
                // select this case.
                switch (name.ToLower())
                {
                    case "profiledisk":
                        //Do this via direct settings using the proxy classe for the complicated structures
                        ProfileDiskSettingsProxy profileDiskSettingsProxy = body.ParseJson<ProfileDiskSettingsProxy>();
                        profileDiskSettingsProxy.MapTo(_hostProuSettings.ProfileDisk);
                        _hostProuSettings.ProfileDisk.Save();
                        break;
                    default:
                        LogManager.Info($"Handler for setting ({name}) not implemented.");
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
        /// Sets one property of one settings section. The value comes from the value query
        /// parameter as text; when that is empty, the request body is read and treated as JSON. The
        /// value is converted to the type of the property's current value, written by reflection,
        /// and then all settings are saved.
        /// </summary>
        private object PostSettingProperty(dynamic o)
        {
            var message = CreateSuccessMessage(Res.WmSettingsHaveBeenUpdated);

            try
            {
                ThrowErrorIfNotAuthorized();

                string name = o.setting;
                string property = o.property;
                string value = Request.Query.value;

                // valueAsObject tells GetValueAsType to parse the text as JSON of the property's
                // type rather than convert the raw string.
                bool valueAsObject = false;
                if (value.IsEmpty())
                {
                    value = Request.Body.ReadToString();
                    valueAsObject = true;
                }

                if (name.IsEmpty())
                    throw new SettingsException("Setting name not set.");

                if (property.IsEmpty())
                    throw new SettingsException("Property name not set.");

                if (value.IsEmpty())
                    throw new SettingsException("Value not set.");

                // Failures in lookup, conversion, assignment or save are logged at debug level and
                // answered with 405 Method Not Allowed instead of the error message built by the
                // outer catch.
                try
                {

                    object setting = _hostProuSettings.GetPropertyValueByString(name);
                    object propertyValue = setting.GetPropertyValueByString(property);

                    // The target type is taken from the current value at run time, so a property
                    // that currently holds null throws here and takes the 405 path.
                    object valueAsType = GetValueAsType(ref propertyValue, value, valueAsObject);

                    SetSettingProperty(setting, property, valueAsType);

                    LogManager.Info("*** SAVING SETTINGS ***");
                    _hostProuSettings.Save();
                }
                catch (Exception e)
                {
                    LogManager.Debug("Setting issue: {0}", e.Message);
                    return HttpStatusCode.MethodNotAllowed;
                }
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Runs PostSettings with initialSettingsPost set, so that GetSettingsProxy passes the
        /// initial flag to Refresh, and clears the flag afterwards.
        /// </summary>
        private object PostSettingsInitial()
        {
            initialSettingsPost = true;
            var result = PostSettings();
            initialSettingsPost = false;
            return result;
        }

        /// <summary>
        /// Tells one other cluster node that the web port changed, using the current credentials.
        /// Node addresses from all groups are flattened into one list and the local base URI is
        /// skipped. Nodes are tried in order, each failure is logged as a warning, and the loop
        /// stops at the first node that accepts. If no node accepts, the method returns without
        /// raising an error.
        /// </summary>
        private void NotifyClusterOfPortChange()
        {
            IWindowsCredentials windowsCredentials = GetCurrentCredentials() as IWindowsCredentials;
            string localAddress = WebServiceManager.BaseUri.ToString();

            IEnumerable<string> groupedNodeAddresses = _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses.SelectMany(g => g);

            foreach (string nodeAddress in groupedNodeAddresses.Where(n => !n.EqualsIc(localAddress)))
            {
                try
                {
                    _clusterModeManager.NotifyClusterOfPortChange(windowsCredentials, nodeAddress);
                    break;
                }
                catch (Exception ex)
                {
                    LogManager.Warn($"Failed to contact this node for notification of port change: {nodeAddress}");
                    LogManager.Warn(ex);
                }
            }
        }

        /// <summary>
        /// When FlexDisk management goes from hidden to shown, sets the FlexDisk service to delayed
        /// automatic start and then starts it. Returns an HTML message with manual sc commands when
        /// the start output contains "1060". In every other case it returns an empty string,
        /// including when no change from hidden to shown is requested.
        /// </summary>
        private string HandleTogglingFlexDisk(bool proposedHideFlexDiskManagementFlag)
        {
            // If we're changing from hide to show for FlexDisk...we need to attempt to start the service (for setups between 1.5.0.1 and 1.6.0.0 that hid it).
            if (_hostProuSettings.Web.HideFlexDiskManagement && !proposedHideFlexDiskManagementFlag)
            {
                // A new ScCommand is built for each sc call, and the start mode is configured
                // before the start is attempted.
                IScCommand command = _commandFactory.CreateScCommand();
                command.ConfigStartMode_AutomaticDelayed(FLEXDISK_SERVICE_NAME);
                command.Run();

                command = _commandFactory.CreateScCommand();
                command.Start(FLEXDISK_SERVICE_NAME);
                // Only the start command's output is checked; the result of the configuration
                // command is not read.
                string output = command.ExpectOutput(LogLevel.Error).Run();
                if (output.Contains("1060"))
                {
                    LogManager.Error($"Unable to start FlexDisk service: {output}");

                    // The message parts are joined with <br> tags, so they show as separate lines
                    // when rendered as HTML.
                    string theMessage = "Unable to start FlexDisk service:";
                    theMessage += "<br><br>";
                    theMessage += output;
                    theMessage += "<br><br>";
                    theMessage += "To fix this, execute the following commands from an elevated command prompt (on the ProU server):";
                    theMessage += "<br><br>";
                    theMessage += "sc create FlexDiskService binPath= \"C:\\Program Files(x86)\\Renvetor Labs\\ProfileUnity\\FlexDisk\\FlexDiskService.exe\" start= delayed-auto " + "DisplayName= \"Renvetor Labs FlexDisk Service\"";
                    theMessage += "<br>";
                    theMessage += "sc start FlexDiskService";

                    return theMessage;
                }
            }

            return string.Empty;
        }


        /// <summary>
        /// Adds or replaces the global variable named in the route with the value query parameter,
        /// saves only the GlobalVariable section and returns the refreshed settings proxy. An empty
        /// name returns an alert before the authorization check runs.
        /// </summary>
        private object PostVariable(dynamic o)
        {
            var message = CreateSuccessMessage();

            string variable = o.variable;
            string value = Request.Query.value;

            if (variable.IsEmpty())
                return CreateAlertMessage("Variable provided not correct.");

            try
            {
                ThrowErrorIfNotAuthorized();
                variable = variable.Trim();

                // A match is found without regard to case. The stored key's casing is kept and the
                // old entry is removed, so Add does not throw on a duplicate key. Example: posting
                // "homedir" while "HomeDir" exists replaces the value stored under "HomeDir".
                var removeItem = _hostProuSettings.GlobalVariable.Variables.FirstOrDefault(v => v.Key.ToLower().Equals(variable, StringComparison.InvariantCultureIgnoreCase));
                if (removeItem.Key != null)
                {
                    variable = removeItem.Key;
                    _hostProuSettings.GlobalVariable.Variables.Remove(removeItem.Key);
                }

                _hostProuSettings.GlobalVariable.Variables.Add(variable, value);
                LogManager.Info("*** SAVING SETTINGS ***");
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
        /// Parses the body into a PathOverrideSettingsProxy, maps it onto the live PathOverrides
        /// section, saves only that section and returns the refreshed settings proxy.
        /// </summary>
        private object PostPathOverride(dynamic o)
        {
            WebMessage message = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();
                string body = Request.Body.AsString();
                PathOverrideSettingsProxy proxy = body.ParseJson<PathOverrideSettingsProxy>();
                object _ = proxy.MapTo(_hostProuSettings.PathOverrides);
                LogManager.Info("*** SAVING SETTINGS ***");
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
        /// Converts value to the run-time type of property and also writes the result back through
        /// the ref parameter. With valueAsObject set, the value must be a JSON string, which is
        /// parsed to that type first. Convert.ChangeType then finishes the conversion, for example
        /// turning the query text "30" into an Int32 when the current value is an int. A null value
        /// returns null and leaves property unchanged.
        /// </summary>
        private TType GetValueAsType<TType>(ref TType property, object value, bool valueAsObject) where TType : class
        {
            if (value == null)
                return null;

            Type propertyType = property.GetType();
            if (valueAsObject)
            {
                string valueAsString = value as string;

                value = valueAsString.ParseJson(propertyType);
            }

            TType valueAsType = (TType)Convert.ChangeType(value, propertyType);
            return property = valueAsType ??
                              throw new SettingsException("Value does not match property type.");
        }

        /// <summary>
        /// Builds the settings read proxy sent to clients. A _restart cookie with value "true" is
        /// read and removed, and the settings are refreshed with that flag and initialSettingsPost.
        /// The mapped proxy is then given the current certificate thumbprint and issuer, the local
        /// node URI and whether a cluster configuration exists.
        /// </summary>
        private ProuSettingsReadProxy GetSettingsProxy()
        {
            bool restart = Request.Cookies.Any(x => x.Key == "_restart" && x.Value == "true");
            // Removing the cookie changes only the incoming request's collection, so later reads
            // during this request no longer see it.
            Request.Cookies.Remove("_restart");

            _hostProuSettings.Refresh(true, restart, initialSettingsPost);

            ProuSettingsReadProxy proxy = _hostProuSettings.MapTo<ProuSettingsReadProxy>();
            proxy.Web.CurrentCertificateHash = _certificateManager.CurrentCertificate.Thumbprint;
            proxy.Web.CurrentCertificateIssuer = _certificateManager.CurrentCertificate.IssuerName.Name;
            proxy.LocalNode = WebServiceManager.BaseUri.ToString();
            // EnableHaMode is true whenever any cluster configuration object is present.
            proxy.EnableHaMode = _clusterProuSettings.ClusterConfiguration != null;
            // The SMTP password stays on the server; a stored one is sent as the mask.
            if (proxy.Notification != null && proxy.Notification.SmtpPassword.IsNotEmpty())
                proxy.Notification.SmtpPassword = "<masked_pwd>";
            return proxy;
        }

        /// <summary>
        /// Sets a public instance property whose name matches without regard to case; an unknown
        /// name is ignored without any error.
        /// </summary>
        private void SetSettingProperty(object setting, string property, object valueAsType)
        {
            PropertyInfo propertyInfo = setting.GetType()
                .GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

            if (propertyInfo != null)
                propertyInfo.SetValue(setting, valueAsType);
        }

        /// <summary>
        /// Checks the proposed settings against the host's validators and collects each failure
        /// message instead of stopping at the first one. The port checks run only when the port
        /// differs from the current one. The authentication mode, SSL, session and config lock
        /// timeouts, log level and log path are checked on every call. An empty list means every
        /// check passed.
        /// </summary>
        private IList<string> ValidateConfiguration(ProuSettingsWriteProxy settings)
        {
            var errorMessages = new List<string>();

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

            return errorMessages;
        }
#endregion
    }
}
