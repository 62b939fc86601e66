/*
 * Renders configuration INI files, a ClientSettings.xml document and an encrypted service-account
 * credentials file, and either returns them as downloads or deploys them. Each deploy action has
 * two targets. When CloudCredentialId is set, content is written to a temporary file and uploaded
 * through the cloud manager. Otherwise the caller's Windows credentials are used to copy bytes to
 * a network path. GetProfileDiskConfigXml is the shared builder for ClientSettings.xml, combining
 * message-queue, license, FlexDisk and profile-disk settings. The only state shared across
 * requests is a static dictionary of short-lived encrypted credentials that a one-shot timer
 * clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using ProfileUnity.Public.Interfaces.MessageBroker;
using GARRETEC.Public.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using MongoDB.Driver;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Extensions;
using ProfileUnity.AspNet.Model.Server.Deploy;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Credentials;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.ClientTool;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FileSystem;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Script;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Cloud;

namespace ProfileUnity.AspNet.Controllers.Api.Server
{
    /// <summary>
    /// The [controller] token resolves the base route to api/server/deploy, and each action's
    /// template is appended to it.
    /// </summary>
    [Route("api/server/[controller]")]
    [ApiController]
    public class DeployController : ApiControllerBase
    {
        #region Constants and Data

        /// <summary>
        /// The same literal is also hard-coded in DeployProfileDiskConfigXmlToCloud to build the
        /// path it logs.
        /// </summary>
        private const string NODES_FILENAME = "ClientSettings.xml";
        /// <summary>
        /// This single name is used when the service credentials file is downloaded, uploaded,
        /// copied or deleted.
        /// </summary>
        private const string SERVICE_PROFILE_FILENAME = "BrisaTec.ProfileUnity.Client.Service.exe.creds";
        /// <summary>
        /// Static, so one dictionary serves every request's controller instance. It maps a one-time
        /// GUID to encrypted credentials text. Every read and write takes a lock on the dictionary
        /// itself because the timer callback removes entries on a thread-pool thread.
        /// </summary>
        private static readonly Dictionary<string, string> _tempUserServicesCreds = new Dictionary<string, string>();
        private readonly IActiveDirectoryProuSettings _activeDirectoryProuSettings;
        private readonly IClientToolManager _clientToolManager;
        private readonly ICloudCredentialManager _cloudCredentialManager;
        private readonly ICloudManager _cloudManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly IFileManager _fileManager;
        private readonly ILicenseManager _licenseManager;
        private readonly IMessageQueuingConnectionStringBuilder _messageQueuingConnectionStringBuilder;
        private readonly IMessageQueuingProuSettings _messageQueuingProuSettings;
        private readonly IProfileDiskProuSettings _profileDiskProuSettings;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IScriptFactory _scriptFactory;
        /// <summary>
        /// Global variables whose keys are matched as {key} placeholders in profile-disk paths
        /// inside GetProfileDiskConfigXml.
        /// </summary>
        private readonly Dictionary<string, string> _variables;


        #endregion Constants and Data

        #region  Constructors

        public DeployController(
            IActiveDirectoryProuSettings activeDirectoryProuSettings,
            IClientToolManager clientToolManager,
            ICloudCredentialManager cloudCredentialManager,
            ICloudManager cloudManager,
            IConfigurationManager configurationManager,
            IFileManager fileManager,
            IGlobalVariableProuSettings globalVariableProuSettings,
            ILicenseManager licenseManager,
            ILogManager logManager,
            IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder,
            IMessageQueuingProuSettings messageQueuingProuSettings,
            IProfileDiskProuSettings profileDiskProuSettings,
            IProuDatabaseManager prouDatabaseManager,
            IRoleManager roleManager,
            IScriptFactory scriptFactory,
            ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _activeDirectoryProuSettings = activeDirectoryProuSettings;
            _clientToolManager = clientToolManager;
            _cloudCredentialManager = cloudCredentialManager;
            _cloudManager = cloudManager;
            _configurationManager = configurationManager;
            _fileManager = fileManager;
            _licenseManager = licenseManager;
            _messageQueuingConnectionStringBuilder = messageQueuingConnectionStringBuilder;
            _messageQueuingProuSettings = messageQueuingProuSettings;
            _prouDatabaseManager = prouDatabaseManager;
            _profileDiskProuSettings = profileDiskProuSettings;
            _scriptFactory = scriptFactory;
            // Only the Variables dictionary is kept from the global variable settings.
            _variables = globalVariableProuSettings.Variables;
        }

        #endregion  Constructors

        #region methods
        /// <summary>
        /// Request-side shape of the profile-disk settings. When a caller sends none, the stored
        /// profile-disk settings are mapped into this type instead.
        /// </summary>
        public class ProfileDiskSettings
        {
            public string? DeploymentPath { get; set; }
            public List<ProfileDiskGroupSettingsProxy>? GroupSettings { get; set; }
            public bool OverwriteOnDeploy { get; set; }
            public ProfileDiskStorageType StorageType { get; set; }
            public bool UseVhdProfileDisk { get; set; }
        }
        public class DeployOptions
        {
            public string? CloudCredentialId { get; set; }
            public string? ConfigurationId { get; set; }
            public bool? DeployClientSettings { get; set; }
            public string? ServiceDomain { get; set; }
            public string? ServicePassword { get; set; }
            public string? Path { get; set; }
            public ProfileDiskSettings? ProfileDiskSettings { get; set; }
            public string? ServiceUsername { get; set; }
        }
        /// <summary>
        /// Renders a configuration to INI text and returns it as a download without writing it
        /// anywhere.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.HttpGet("configuration")]
        public FileStreamResult GetConfiguration([FromQuery] string encoding, [FromQuery] string id)
        {
            // A missing encoding becomes empty, so the ToUpper call below cannot throw and the
            // UTF-8 default applies.
            encoding = encoding ?? "";

            // The configuration is fetched for the current user and passed through PopulateAll
            // with the database manager before it is rendered.
            var configuration = _configurationManager.GetById(CurrentUserId(), id, false).PopulateAll(_prouDatabaseManager);
            // The file name is the configuration name plus .ini, passed through CleanFilename; for
            // example, "Sales" gives "Sales.ini" when nothing needs cleaning.
            var fileName = FileUtility.CleanFilename(configuration.Name + ".ini");

            // A missing, empty or unparsable EnableIniEncryption setting leaves encryption on.
            // Only a value that bool.TryParse reads as false, in any letter case, turns it off.
            if (!bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableIniEncryption"] ?? "", out var encryptIni))
            {
                encryptIni = true;
            }
            // The encryptIni flag is passed to Run, and the returned text is what gets encoded.
            var data = _scriptFactory.Load(configuration).Run(encryptIni);

            byte[] encoded;

            // Only "unicode", in any letter case, selects UTF-16 little-endian. Every other value,
            // including empty, gives UTF-8. GetBytes adds no byte-order mark in either case.
            switch (encoding.ToUpper())
            {
                case "UNICODE":
                    encoded = Encoding.Unicode.GetBytes(data);
                    break;

                default:
                    encoded = Encoding.UTF8.GetBytes(data);
                    break;
            }
            var result = new MemoryStream(encoded);

            // FileStreamResult takes ownership of the memory stream and disposes it after the
            // response is written.
            return File(result, "application/octet-stream", fileName);
        }

        /// <summary>
        /// Builds ClientSettings.xml from JSON passed in the proxy query value and returns it as a
        /// download; nothing is written to a share or to the cloud.
        /// </summary>
        [HttpGet("profilediskconfiguration")]
        public FileStreamResult GetProfileDiskConfiguration([FromQuery] string proxy)
        {
            // The admin check runs before the query value is parsed.
            RequiresClaims("admin");
            ProfileDiskSettings proxyData = null;
            if (!string.IsNullOrEmpty(proxy))
            {
                // When proxy is null or empty, proxyData stays null, and GetProfileDiskConfigXml
                // then maps the stored profile-disk settings.
                proxyData = proxy.ParseJson<ProfileDiskSettings>(false);
            }
            var proui = GetProfileDiskConfigXml(proxyData);
            var xml = proui.ToXml(Encoding.UTF8);
            var bytes = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(xml));
            return File(bytes, "application/octet-stream", NODES_FILENAME);
        }

    
        /// <summary>
        /// A two-step download. A call without download=true, or with an unknown id, encrypts the
        /// credentials in the body, stores them under a new GUID and returns that GUID. A call with
        /// download=true and that GUID returns the file and removes the entry. Each entry can be
        /// fetched once, and only within about 20 seconds.
        /// </summary>
        [HttpGet("userserviceconfiguration")]
        public object GetUserServiceConfiguration([FromQuery] bool? download, [FromQuery] string id,
                                                   [FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] DeployOptions options)
        {
            RequiresClaims("admin");
            // The session must hold Windows credentials; otherwise InvalidCredentialException is
            // thrown.
            if (GetCurrentCredentials() is not ProfileUnity.Public.Interfaces.Security.Credentials.IWindowsCredentials currentCredentials)
                throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);

            download ??= false;

            string value = null;
            var found = false;
            // The lookup runs only when download is true and an id is given. Remove with an out
            // value makes retrieval one-shot, so a repeated id misses and falls through to
            // creating a new entry from the body.
            if (download.Value && id.IsNotEmpty())
            {
                lock (_tempUserServicesCreds)
                {
                    found = _tempUserServicesCreds.Remove(id, out value);
                }
            }
            if (found)
            {
                return File(value.ToStream(), "application/octet-stream", SERVICE_PROFILE_FILENAME);
            }
            SplitOptionsUsernameAndDomain(options);
            var encryptedConfiguration = GetEncryptedServiceConfiguration(options.ServiceUsername,
                options.ServicePassword, options.ServiceDomain);
            var newId = Guid.NewGuid().ToString();
            // The single-argument Timer constructor creates the timer stopped and passes the timer
            // itself as state, which is why the callback can cast o to Timer. The callback
            // disposes its timer and then removes the id; the removal is a no-op if a download
            // already took the entry.
            var timer = new Timer(o =>
            {
                var s = (Timer)o;
                s.Dispose();
                lock (_tempUserServicesCreds)
                {
                    _tempUserServicesCreds.Remove(newId);
                }
            });
            lock (_tempUserServicesCreds)
            {
                // The entry is added before the countdown starts, so the callback can never run
                // ahead of the Add.
                _tempUserServicesCreds.Add(newId, encryptedConfiguration);
            }
            // A 20-second due time with a zero period makes the callback fire exactly once.
            timer.Change(TimeSpan.FromSeconds(20), TimeSpan.Zero);
            // Returns the bare GUID string rather than a WebMessage. The client sends it back as
            // id together with download=true.
            return newId;
        }

        /// <summary>
        /// Deploys the client tools, and also ClientSettings.xml when DeployClientSettings is true.
        /// Failures are returned as an error WebMessage, not thrown.
        /// </summary>
        [HttpPost("clienttools")]
        public WebMessage PostClientTools([FromBody] DeployOptions options)
        {
            var result = CreateSuccessMessage(Res.WmSuccessfullyDeployedTools);

            try
            {
                // The XML is built even when DeployClientSettings is not true. Null
                // ProfileDiskSettings falls back to the stored settings.
                var proui = GetProfileDiskConfigXml(options.ProfileDiskSettings);

                // Both the tools and ClientSettings.xml use the Active Directory overwrite setting
                // here, not the profile-disk OverwriteOnDeploy value.
                var overwrite = _activeDirectoryProuSettings.OverwriteFileOnDeployment;

                // On the cloud branch the path defaults to the profile-disk deployment path, and
                // the action returns success as soon as the uploads finish.
                if (options.CloudCredentialId.IsNotEmpty())
                {
                    if (options.Path.IsEmpty())
                    {
                        options.Path = _profileDiskProuSettings.DeploymentPath;
                    }

                    var cloudCredentials = _cloudCredentialManager.GetById(CurrentUserId(), options.CloudCredentialId);
                    _clientToolManager.Deploy(options.Path, cloudCredentials, overwrite);
                    if (options.DeployClientSettings == true)
                    {
                        DeployProfileDiskConfigXmlToCloud(proui, cloudCredentials, options.Path, overwrite);
                    }

                    return result;
                }

                // On the network branch a missing set of Windows credentials raises an exception,
                // which the catch below turns into an error message.
                if (GetCurrentCredentials() is not ProfileUnity.Public.Interfaces.Security.Credentials.IWindowsCredentials currentCredentials)
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
                // Unlike the cloud branch, the default here is the Active Directory deployment
                // path, and only null triggers it.
                var network = options.Path ?? _activeDirectoryProuSettings.DeploymentPath;

                // The trailing backslash makes GetDirectoryName return the folder itself. For
                // example, \\srv\share\tools becomes \\srv\share\tools\, whose directory is
                // \\srv\share\tools; without it the last segment would be dropped. A root path
                // yields null.
                if (!network.EndsWith("\\")) network += "\\";
                var directory = Path.GetDirectoryName(network);
                if (directory == null)
                    throw new DirectoryNotFoundException("Could not determine remote directory from '{0}'".F(network));

                _clientToolManager.Deploy(network, currentCredentials.Username, currentCredentials.Password,
                    currentCredentials.Domain, overwrite);
                if (options.DeployClientSettings == true)
                {
                    DeployProfileDiskConfigXmlToLocal(proui, currentCredentials, network, overwrite);
                }
            }
            catch (Exception e)
            {
                // Every exception, including an overwrite refusal, becomes an error message here;
                // there is no separate info case.
                result = CreateErrorMessage(e);
            }

            return result;
        }

        /// <summary>
        /// Renders a configuration's INI, deploys it to the cloud or a share, records the
        /// deployment time and optionally deploys ClientSettings.xml.
        /// </summary>
        [HttpPost("configuration")]
        public WebMessage PostConfiguration([FromQuery] string encoding, [FromBody] DeployOptions options)
        {
            WebMessage result;
            try
            {
                NodesXmlProxy proui = null;

                // proui stays null unless client settings are requested, and it is read only under
                // the same condition further down.
                if (options.DeployClientSettings == true)
                {
                    proui = GetProfileDiskConfigXml(options.ProfileDiskSettings);
                }

                // This overwrite value is used only for ClientSettings.xml on the network branch.
                // Cloud uploads below always pass true.
                var overwrite = _activeDirectoryProuSettings.OverwriteFileOnDeployment;

                encoding = encoding ?? "";

                var configuration = _configurationManager.GetById(CurrentUserId(), options.ConfigurationId, false).PopulateAll(_prouDatabaseManager);
                
                // Target path precedence: the request's Path, then the configuration's
                // OverrideDeploymentPath, then the Active Directory deployment path.
                if (options.Path.IsEmpty())
                {
                    options.Path = configuration.OverrideDeploymentPath.IsEmpty() ?
                        _activeDirectoryProuSettings.DeploymentPath :
                        configuration.OverrideDeploymentPath;
                }

                var fileName = FileUtility.CleanFilename(configuration.Name + ".ini");


                if (!bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["EnableIniEncryption"] ?? "", out var encryptIni))
                {
                    encryptIni = true;
                }
                var data = _scriptFactory.Load(configuration).Run(encryptIni);

                if (options.CloudCredentialId.IsNotEmpty())
                {
                    var cloudCredentials = _cloudCredentialManager.GetById(CurrentUserId(), options.CloudCredentialId);
                    // FileUpload takes a file name, so the INI text is written to a temporary
                    // DisposableFile. The using blocks dispose the file and the stream after the
                    // upload.
                    using (var stream = data.ToStream())
                    {
                        using (var temp = new DisposableFile(stream, EnvironmentUtility.TemporaryDirectory))
                        {
                            _cloudManager.FileUpload(cloudCredentials, options.Path, fileName, temp.FileName, true);

                            // The last-deployed time is recorded only after the upload returns; a
                            // failed upload skips it.
                            _configurationManager.UpdateLastDeployed(CurrentUserId(), configuration.Id);
                        }
                    }

                    if (options.DeployClientSettings == true)
                    {
                        DeployProfileDiskConfigXmlToCloud(proui, cloudCredentials, options.Path, true);
                    }
                }
                else
                {
                    if (GetCurrentCredentials() is not ProfileUnity.Public.Interfaces.Security.Credentials.IWindowsCredentials currentCredentials)
                        throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
                    byte[] encoded;

                    // The encoding query value affects only this network branch. The cloud branch
                    // uploads data.ToStream() without it.
                    switch (encoding.ToUpper())
                    {
                        case "UNICODE":
                            encoded = Encoding.Unicode.GetBytes(data);
                            break;

                        default:
                            encoded = Encoding.UTF8.GetBytes(data);
                            break;
                    }
                    // The INI lands at options.Path joined with the cleaned file name and honours
                    // the Active Directory overwrite setting.
                    _clientToolManager.Deploy(encoded, Path.Combine(options.Path, fileName),
                        currentCredentials.Username, currentCredentials.Password, currentCredentials.Domain,
                        _activeDirectoryProuSettings.OverwriteFileOnDeployment);

                    _configurationManager.UpdateLastDeployed(CurrentUserId(), configuration.Id);

                    if (options.DeployClientSettings == true)
                    {
                        DeployProfileDiskConfigXmlToLocal(proui, currentCredentials, options.Path, overwrite);
                    }
                }

                // The success message carries the final resolved path.
                result = CreateSuccessMessage(Res.WmSuccessfullyDeployedConfiguration, options.Path);
            }
            catch (Exception e)
            {
                result = CreateErrorMessage(e);
            }

            return result;
        }
        /// <summary>
        /// Deploys only ClientSettings.xml. When an existing file is not replaced, the outcome is
        /// reported as an info message rather than an error.
        /// </summary>
        [HttpPost("profilediskconfiguration")]
        public WebMessage PostProfileDiskConfiguration([FromBody] DeployOptions options)
        {
            var result = CreateSuccessMessage(Res.WmDeployedClientSettings);

            try
            {
                RequiresClaims("admin");
                // A missing body is allowed, and the empty options make stored settings drive the
                // path, the overwrite flag and the XML content.
                if (options == null)
                {
                    options = new DeployOptions();
                }

                var proui = GetProfileDiskConfigXml(options.ProfileDiskSettings);
                // If ProfileDiskSettings is sent, its OverwriteOnDeploy wins. Because that
                // property is a plain bool, omitting it in a sent object means false.
                var overwrite = options.ProfileDiskSettings?.OverwriteOnDeploy ?? _profileDiskProuSettings.OverwriteOnDeploy;
                if (options.CloudCredentialId.IsNotEmpty())
                {
                    if (options.Path.IsEmpty())
                    {
                        options.Path = _profileDiskProuSettings.DeploymentPath;
                    }

                    var cloudCredentials = _cloudCredentialManager.GetById(CurrentUserId(), options.CloudCredentialId);
                    DeployProfileDiskConfigXmlToCloud(proui, cloudCredentials, options.Path, overwrite);

                    return result;
                }


                if (GetCurrentCredentials() is not ProfileUnity.Public.Interfaces.Security.Credentials.IWindowsCredentials currentCredentials)
                    throw new InvalidCredentialException(Res.WmInvalidWindowsCredentials);
                // Network path precedence: Path, then ProfileDiskSettings.DeploymentPath, then the
                // stored path. Only null falls through, so an empty string is used as given.
                var targetPath = options.Path ?? options.ProfileDiskSettings?.DeploymentPath ?? _profileDiskProuSettings.DeploymentPath;

                
                DeployProfileDiskConfigXmlToLocal(proui, currentCredentials, targetPath, overwrite);
            }
            catch (OverwriteFileException efe)
            {
                // OverwriteFileException, which DeployProfileDiskConfigXmlToLocal logs and
                // rethrows, is shown to the user as information.
                result = CreateInfoMessage(efe.Message);
            }
            catch (Exception e)
            {
                result = CreateErrorMessage(e);
            }

            return result;
        }

        /// <summary>
        /// Manages the encrypted service credentials file. Depending on the query flags and
        /// options, it deletes the file, returns it as a download, uploads it to the cloud or
        /// copies it to a share.
        /// </summary>
        [HttpPost("userserviceconfiguration")]
        public object PostUserServiceConfiguration([FromQuery] bool? delete, [FromQuery] bool? download)
        {
            WebMessage result;
            DeployOptions? options = null;
            // Contains is used so that media types with parameters, such as application/json;
            // charset=utf-8, also match. Form posts supply only the username and password, which
            // leaves Path and CloudCredentialId null.
            if (Request.ContentType?.Contains("application/json") ?? false)
            {
                using var reader = new StreamReader(Request.Body);
                var body = reader.ReadToEndAsync().GetAwaiter().GetResult();
                // Case-insensitive matching lets camelCase JSON fill the PascalCase properties. A
                // JSON body of null yields null options.
                options = JsonSerializer.Deserialize<DeployOptions>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            else
            {
                options = new DeployOptions()
                {
                    ServiceUsername = (string)Request.Form["serviceUsername"],
                    ServicePassword = (string)Request.Form["servicePassword"],
                };
            }
            // This check sits outside the try, so the exception is not converted into a
            // WebMessage.
            if (options == null) 
            {
               throw new BadHttpRequestException("options cannot be null");
            }
            try
            {

                // Because this call is inside the try, any exception it throws is turned into a
                // message by the catch blocks below.
                RequiresClaims("admin");
                SplitOptionsUsernameAndDomain(options);

                delete ??= false;
                download ??= false;

                // When the session does not hold Windows credentials, the service account from the
                // request is used for the remote file operations instead.
                var currentCredentials = (GetCurrentCredentials() as ProfileUnity.Public.Interfaces.Security.Credentials.IWindowsCredentials) ?? new WindowsCredentials(options.ServiceUsername, options.ServicePassword.ToSecureString(), options.ServiceDomain);

                // Delete takes precedence over download; when both are true, only the delete runs.
                if (delete.Value)
                {
                    if (options.CloudCredentialId.IsNotEmpty())
                    {
                        if (options.Path.IsEmpty())
                        {
                            options.Path = _activeDirectoryProuSettings.DeploymentPath;
                        }

                        var cloudCredentials = _cloudCredentialManager.GetById(CurrentUserId(), options.CloudCredentialId);
                        DeleteServiceConfigurationFromCloud(cloudCredentials, options.Path);

                        return CreateSuccessMessage(Res.WmSuccessfullyRemovedUserServiceConfig);
                    }

                    // The network delete uses options.Path as given; only the cloud branch applies
                    // a default path.
                    _fileManager.DeleteRemote(Path.Combine(options.Path, SERVICE_PROFILE_FILENAME),
                        currentCredentials.Username, currentCredentials.Password, currentCredentials.Domain);

                    return CreateSuccessMessage(Res.WmSuccessfullyRemovedUserServiceConfig);
                }
                var overwrite = _activeDirectoryProuSettings.OverwriteFileOnDeployment;

                // Encrypts three lines in the order domain, username, password (see
                // GetEncryptedServiceConfiguration).
                var encryptedServerProfile = GetEncryptedServiceConfiguration(options.ServiceUsername,
                    options.ServicePassword, options.ServiceDomain);

                // A direct download here skips the one-time id flow of the GET action.
                if (download.Value)
                {
                    var bytes = new MemoryStream(encryptedServerProfile.ToBytes());
                    return File(bytes, "application/octet-stream", SERVICE_PROFILE_FILENAME);
                }

                if (options.CloudCredentialId.IsNotEmpty())
                {
                    if (options.Path.IsEmpty())
                    {
                        options.Path = _activeDirectoryProuSettings.DeploymentPath;
                    }

                    var cloudCredentials = _cloudCredentialManager.GetById(CurrentUserId(), options.CloudCredentialId);

                    // Cloud uploads of the credentials file always overwrite.
                    DeployServiceConfigurationToCloudAsANSI(encryptedServerProfile, cloudCredentials, options.Path,
                        true);

                    return CreateSuccessMessage(Res.WmSuccessfullyAddedUserServiceConfig);
                }

                // The network copy honours the Active Directory overwrite setting, and a refusal
                // becomes an info message.
                _fileManager.CopyToRemote(encryptedServerProfile.ToBytes(), Path.Combine(options.Path, SERVICE_PROFILE_FILENAME),
                    currentCredentials.Username, currentCredentials.Password, currentCredentials.Domain, overwrite);

                result = CreateSuccessMessage(Res.WmSuccessfullyAddedUserServiceConfig);
            }
            catch (OverwriteFileException efe)
            {
                result = CreateInfoMessage(efe.Message);
            }
            catch (Exception e)
            {
                result = CreateErrorMessage(e);
            }

            return result;
        }

        /// <summary>
        /// Removes the credentials file from the given cloud folder.
        /// </summary>
        private void DeleteServiceConfigurationFromCloud(CloudCredential cloudCredentials, string path)
        {
            _cloudManager.FileDelete(cloudCredentials, path, SERVICE_PROFILE_FILENAME);
        }
        /// <summary>
        /// Converts the text with ToBytes and uploads it via a temporary file. The overwrite flag
        /// is passed straight to FileUpload.
        /// </summary>
        private void DeployServiceConfigurationToCloudAsANSI(string configuration, CloudCredential cloudCredentials, string path, bool overwrite)
        {
            var bytes = new MemoryStream(configuration.ToBytes());
            using (bytes)
            {
                using (var temp = new DisposableFile(bytes, EnvironmentUtility.TemporaryDirectory))
                {
                    _cloudManager.FileUpload(cloudCredentials, path, SERVICE_PROFILE_FILENAME, temp.FileName, overwrite);
                }
            }
        }
        private void DeployProfileDiskConfigXmlToCloud(NodesXmlProxy config, CloudCredential cloudCredentials, string path, bool overwrite)
        {
            // Used only for logging. For example, "container/dir/" becomes
            // "container/dir/ClientSettings.xml", while the upload itself receives path and file
            // name separately.
            var targetNodesPath = path.TrimEnd('/', '\\') + "/ClientSettings.xml";
            Logger.Info("ClientSettings.xml: starting cloud deploy to '{0}', overwrite={1}.", targetNodesPath, overwrite);

            var stream = config.ToXml(Encoding.UTF8).ToStream();
            using (stream)
            {
                using (var temp = new DisposableFile(stream, EnvironmentUtility.TemporaryDirectory))
                {
                    _cloudManager.FileUpload(cloudCredentials, path, NODES_FILENAME, temp.FileName, overwrite);
                }
            }
            Logger.Info("ClientSettings.xml: cloud deploy completed successfully to '{0}'.", targetNodesPath);
        }
        /// <summary>
        /// Writes the XML as UTF-8 bytes to path\ClientSettings.xml. An OverwriteFileException is
        /// logged and rethrown so the caller decides how to report it. The completion line is
        /// logged only on success.
        /// </summary>
        private void DeployProfileDiskConfigXmlToLocal(NodesXmlProxy config, ProfileUnity.Public.Interfaces.Security.Credentials.IWindowsCredentials credentials, string path, bool overwrite)
        {
            var nodesPath = Path.Combine(path, NODES_FILENAME);
            Logger.Info("ClientSettings.xml: starting UNC deploy to '{0}', overwrite={1}.", nodesPath, overwrite);
            try
            {
                _fileManager.CopyToRemote(
                    config.ToXml(Encoding.UTF8).ToBytes(Encoding.UTF8),
                    nodesPath,
                    credentials.Username,
                    credentials.Password, credentials.Domain, overwrite);
            }
            catch (OverwriteFileException oe)
            {
                Logger.Info("ClientSettings.xml: file was not written (overwrite disabled or file already present). {0}", oe.Message);
                throw;
            }
            Logger.Info("ClientSettings.xml: UNC deploy completed successfully to '{0}'.", nodesPath);
        }

        /// <summary>
        /// Builds the nodes XML. It fills encrypted license-server, message-queue and FlexDisk
        /// connection strings, then sets the disk mode and profile-disk groups from the chosen
        /// communication type.
        /// </summary>
        private NodesXmlProxy GetProfileDiskConfigXml(ProfileDiskSettings proxy)
        {
            if (proxy == null)
            {
                // A null argument is replaced by the stored profile-disk settings, so the steps
                // below always have settings to read.
                proxy = _profileDiskProuSettings.MapTo<ProfileDiskSettings>();
            }

            var proui = new NodesXmlProxy();
            // Message-queue parameters are parsed from the stored connection string, and the
            // Servers array is then rewritten in place.
            var messageQueuingConnectionStringParams = _messageQueuingConnectionStringBuilder.GetConnectionStringParams(_messageQueuingProuSettings.GetConnectionString());
            for (var i = 0; i < messageQueuingConnectionStringParams.Servers.Length; i++)
            {
                var server = messageQueuingConnectionStringParams.Servers[i];
                // A server matching IsLocalAddress is rebuilt from match groups 1 and 3 with a
                // placeholder between them. That result is passed to F together with this
                // machine's FQDN.
                if (RegexUtility.IsLocalAddress.IsMatch(server))
                {
                    messageQueuingConnectionStringParams.Servers[i] = RegexUtility.IsLocalAddress
                        .Replace(server, "$1{0}$3").F(EnvironmentUtility.Fqdn);
                }
            }

            // Only the first license entry's mode is used; with no entries, LicenseMode keeps its
            // default.
            var licenseInfo = _licenseManager.GetInfo().FirstOrDefault();
            if (licenseInfo != null)
            {
                proui.LicenseMode = licenseInfo.LicenseMode;
            }
            var licenseServers = LicenseServerHelpers.GetLicenseServersFromMongo(_prouDatabaseManager, Logger, true);
            var mongoConnStr = _prouDatabaseManager.Settings.GetConnectionString();
            var mongoConnStrParts = new MongoUrlBuilder(mongoConnStr);
            proui.LicenseServerConnectionString = licenseServers
                .Select(a => BuildURL("https", mongoConnStrParts.Username, mongoConnStrParts.Password, a.ServerAddress, a.Port)).JoinToString(",");
            if (!string.IsNullOrEmpty(proui.LicenseServerConnectionString)) { proui.LicenseServerConnectionString = proui.LicenseServerConnectionString.AesEncrypt(); }

            // Empty message-queue credentials are filled from the Mongo connection string's
            // credentials.
            if (string.IsNullOrEmpty(messageQueuingConnectionStringParams.Username))
            {
                messageQueuingConnectionStringParams.Username = mongoConnStrParts.Username;
            }
            if (string.IsNullOrEmpty(messageQueuingConnectionStringParams.Password))
            {
                messageQueuingConnectionStringParams.Password = mongoConnStrParts.Password;
            }
            var mqConnStr = _messageQueuingConnectionStringBuilder.BuildConnectionString(messageQueuingConnectionStringParams);
            proui.MqConnectionString = mqConnStr.AesEncrypt();

            // FlexDiskConnectionString is set and encrypted only when at least one FlexDisk server
            // exists.
            var flexDiskServers = _prouDatabaseManager.GetAll<FlexDiskServer>().ToList();
            if (flexDiskServers.Count > 0)
            {
                proui.FlexDiskConnectionString = flexDiskServers.Select(a => BuildURL("https", mongoConnStrParts.Username, mongoConnStrParts.Password, a.Address, a.Port)).JoinToString(",");
                proui.FlexDiskConnectionString = proui.FlexDiskConnectionString.AesEncrypt();
            }

            // UseVhdProfileDisk forces the profile-disk case whatever communication type the
            // message-queue settings hold.
            var communicationType = proxy.UseVhdProfileDisk ? CommunicationType.ProfileDisk : _messageQueuingProuSettings.CommunicationType;
            switch (communicationType)
            {
                // RabbitMQ returns at once, leaving DiskMode and the groups unset.
                case CommunicationType.RabbitMQ:
                    return proui;

                case CommunicationType.FlexDisk:
                    proui.DiskMode = "FlexDisk";

                    break;

                case CommunicationType.FlexDiskNoCsMonitor:
                    proui.DiskMode = "FlexDisk_NO_CSmonitor";

                    break;

                case CommunicationType.ProfileDisk:
                    proui.ProfileDiskConfigGroups = new System.Collections.Generic.List<ProfileDiskConfigGroup>();
                    proui.DiskMode = "VHD";
                    // A single group with no assignments and no path counts as "nothing
                    // configured". The XML then keeps VHD mode with an empty group list.
                    if (proxy.GroupSettings.Count == 1 && proxy.GroupSettings[0].Assignments.Count == 0 &&
                        string.IsNullOrEmpty(proxy.GroupSettings[0].Path))
                    {
                        return proui;
                    }
                    foreach (var setting in proxy.GroupSettings)
                    {
                        // The booleans and the size are written through ToString, so they appear
                        // as True or False and plain digits. Dynamic maps to Expandable and every
                        // other type to Fixed. Each variable replaces {key} in the path, ignoring
                        // case; for example, with Server=fs01, \\{server}\vhd becomes \\fs01\vhd.
                        var profileDiskConfig = new ProfileDiskConfigGroup
                        {
                            MultiSession = setting.EnableMultiSession.ToString(),
                            VirtualDiskSizeInGb = setting.SizeInGb.ToString(),
                            VirtualDiskCompression = setting.EnableCompression.ToString(),
                            VirtualDiskFormat = setting.Type == VirtualDiskType.Dynamic ? "Expandable" : "Fixed",
                            VirtualDiskPath = _variables.Aggregate(setting.Path, (current, variable) => Regex.Replace(current, "{" + variable.Key + "}", variable.Value, RegexOptions.IgnoreCase)),
                            
                            Assignments = setting.Assignments.Select(a => new ProfileDiskAssignment
                            {
                                Name = a.Name,
                                Sid = a.Sid
                            }).ToList()
                        };
                        // A secondary path gets the same substitution and is appended after a
                        // comma.
                        if (!string.IsNullOrWhiteSpace(setting.SecondaryPath))
                            profileDiskConfig.VirtualDiskPath += "," + _variables.Aggregate(setting.SecondaryPath, (current, variable) => Regex.Replace(current, "{" + variable.Key + "}", variable.Value, RegexOptions.IgnoreCase));

                        proui.ProfileDiskConfigGroups.Add(profileDiskConfig);
                    }
                    break;

                default:
                    // Any other communication type throws, and callers turn that into an error
                    // message.
                    throw new ArgumentOutOfRangeException();
            }
            return proui;

        }

        /// <summary>
        /// Each of user, password and server is URL-encoded separately. WebUtility.UrlEncode turns
        /// a space into + and @ into %40, so credentials cannot break the URL's structure.
        /// </summary>
        private string BuildURL(string scheme, string user, string pass, string server, int port)
        {
            return $"{scheme}://{WebUtility.UrlEncode(user)}:{WebUtility.UrlEncode(pass)}@{WebUtility.UrlEncode(server)}:{port}";
        }

        /// <summary>
        /// Splits at backslashes and keeps only the first two parts: CORP\svc gives domain CORP and
        /// user svc, while A\B\C gives A and B. A name without a backslash leaves the domain as
        /// sent.
        /// </summary>
        private void SplitOptionsUsernameAndDomain(DeployOptions options)
        {
            var parts = options.ServiceUsername?.Split('\\');
            if (parts != null && parts.Length > 1)
            {
                options.ServiceDomain = parts[0];
                options.ServiceUsername = parts[1];
            }
        }

        /// <summary>
        /// Produces three lines in the fixed order domain, username, password, each ended by
        /// AppendLine, and encrypts the whole text. A null value adds an empty line, so the line
        /// order holds.
        /// </summary>
        private string GetEncryptedServiceConfiguration(string username, string password, string domain)
        {
            var builder = new StringBuilder();

            builder.AppendLine(domain);
            builder.AppendLine(username);
            builder.AppendLine(password);
            
            return builder.ToString().AesEncrypt();
        }

        #endregion methods
    }
}
