/*
 * Serves the server-side helper endpoints under api/server: it records security-policy agreement,
 * reports the host environment, parses ADMX/ADML templates, browses local or cloud paths, lists
 * printers, reads registry, FlexApp package and shortcut files, imports uploaded registry and
 * printer CSV files, and schedules a web service restart. Every action starts from a success
 * message, swaps it for an error message built from any caught exception, and places its payload
 * in Tag. Local file and printer work runs inside an impersonation callback when the current
 * credentials are Windows credentials, and under the process identity otherwise. Cloud paths get
 * their credential from GetCloudCredentialForPath, which probes each stored credential of the
 * matching cloud type. The only shared state is the set of injected managers, which are assigned
 * once in the constructor and not changed by any action.
 */
using MongoDB.Driver;

using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Extensions;
using ProfileUnity.AspNet.Model.Config;
using ProfileUnity.AspNet.Model.Server.License;
using ProfileUnity.AspNet.Model.Server.Server;
using ProfileUnity.Localization.Properties;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FileSystem;
using ProfileUnity.Public.Interfaces.FileSystem.Registry;
using ProfileUnity.Public.Interfaces.FileSystem.PrinterInstall;
using ProfileUnity.Public.Interfaces.FileSystem.Shortcut;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Printer;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ProfileUnity.AspNet.Controllers.Api.Server
{
    /// <summary>
    /// Provides various operations for the server
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ServerController : ApiControllerBase
    {
        /// <summary>
        /// Only the services this controller calls itself are stored here; the log, role, session
        /// and message services go to the base constructor instead, and _logger and _sessionManager
        /// used below are inherited rather than declared here.
        /// </summary>
        private readonly IActiveDirectoryManager _activeDirectoryManager;

        private readonly ICloudCredentialManager _cloudCredentialManager;

        private readonly ICloudManager _cloudManager;

        private readonly IFileManager _fileManager;

        private readonly IImpersonationFactory _impersonationFactory;

        private readonly ILicenseManager _licenseManager;

        private readonly IPrinterManager _printerManager;

        private readonly IWebServiceManager _webServiceManager;

        /// <summary>
        /// Server Controller Constructor
        /// </summary>
        /// <param name="activeDirectoryManager"></param>
        /// <param name="cloudCredentialManager"></param>
        /// <param name="cloudManager"></param>
        /// <param name="fileManager"></param>
        /// <param name="impersonationFactory"></param>
        /// <param name="licenseManager"></param>
        /// <param name="logManager"></param>
        /// <param name="printerManager"></param>
        /// <param name="roleManager"></param>
        /// <param name="sessionManager"></param>
        /// <param name="webMessageFactory"></param>
        /// <param name="webServiceManager"></param>
        public ServerController(IActiveDirectoryManager activeDirectoryManager,
                               ICloudCredentialManager cloudCredentialManager,
                               ICloudManager cloudManager,
                               IFileManager fileManager,
                               IImpersonationFactory impersonationFactory,
                               ILicenseManager licenseManager,
                               ILogManager logManager,
                               IPrinterManager printerManager,
                               IRoleManager roleManager,
                               ISessionManager sessionManager,
                               IWebMessageFactory webMessageFactory,
                               IWebServiceManager webServiceManager) :
            base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            // Plain assignment with no null checks, so a missing service shows up only when an
            // action first uses it, and that action's catch turns the failure into an error
            // message.
            _activeDirectoryManager = activeDirectoryManager;
            _cloudCredentialManager = cloudCredentialManager;
            _cloudManager = cloudManager;
            _fileManager = fileManager;
            _impersonationFactory = impersonationFactory;
            _licenseManager = licenseManager;
            _printerManager = printerManager;
            _webServiceManager = webServiceManager;
        }

        #region GET

        /// <summary>
        /// Mark session as agreeing to the security policy
        /// </summary>
        /// <returns>Basic Web Message</returns>
        [HttpGet]
        [Route("security/agree")]
        public WebMessage GetSecurityAgree()
        {
            var result = CreateSuccessMessage();

            try
            {
                // The tag goes on the session named by the current request's session id. If the
                // session manager throws, the response becomes an error message and the success
                // message is discarded.
                _sessionManager.AddTag(SessionId(), "secure-policy-agreed");
            }
            catch (Exception e)
            {
                result = CreateErrorMessage(e);
            }

            return result;
        }

        /// <summary>
        /// Returns information about the software and its running envionment
        /// </summary>
        /// <returns>Basic Web Message</returns>
        [HttpGet]
        [Route("about")]
        public WebMessage GetAbout()
        {
            var result = CreateSuccessMessage();

            try
            {
                // Each value is paired with a display label. ServerTime is formatted with the
                // invariant culture so its text does not depend on the server's locale. The two
                // start times become UTC milliseconds since EpochDateTime; for example, a start 90
                // seconds after it yields 90000.
                var aboutInformation = new AboutInformationProxy
                {
                    Version = new PerformanceSpec<string>("Version", EnvironmentUtility.ProductVersion),
                    ServerTime = new PerformanceSpec<string>("Server Time", DateTime.Now.ToString(CultureInfo.InvariantCulture)),
                    User = new PerformanceSpec<string>("User", EnvironmentUtility.UserName),
                    Domain = new PerformanceSpec<string>("Domain", EnvironmentUtility.DomainName),
                    OperatingSystemName = new PerformanceSpec<string>("OS Name", EnvironmentUtility.OsName),
                    OperatingSystemVersion = new PerformanceSpec<string>("OS Version", EnvironmentUtility.OsVersion.ToString()),
                    OperatingSystemBitVersion = new PerformanceSpec<string>("OS Bit Version", EnvironmentUtility.Is64BitOs ? "x64" : "x86"),
                    MachineName = new PerformanceSpec<string>("Machine Name", EnvironmentUtility.MachineName),
                    ServiceStartTime = new PerformanceSpec<double>("Service Start Time", EnvironmentUtility.ServiceUpTime.ToUniversalTime().Subtract(EnvironmentUtility.EpochDateTime).TotalMilliseconds),
                    ServerStartTime = new PerformanceSpec<double>("Server Start Time", EnvironmentUtility.ServerUpTime.ToUniversalTime().Subtract(EnvironmentUtility.EpochDateTime).TotalMilliseconds),
                    TempDirectory = new PerformanceSpec<string>("Temp Directory", EnvironmentUtility.TemporaryDirectory),
                    AppDataDirectory = new PerformanceSpec<string>("AppData Directory", EnvironmentUtility.AppData)
                };

                // The domain controller lookup has its own try so that a failure only blanks this
                // one field and logs it, and the rest of the about data is still returned.
                try
                {
                    aboutInformation.DomainControllerIpAddress = new PerformanceSpec<string>("Domain Controller IP Address", EnvironmentUtility.DomainControllerIpAddress);
                }
                catch (Exception e)
                {
                    aboutInformation.DomainControllerIpAddress = new PerformanceSpec<string>("Domain Controller IP Address", "");
                    _logger.Error(e, "Get about");
                }

                result.Tag = aboutInformation;
            }
            catch (Exception e)
            {
                result = CreateErrorMessage(e);
            }

            return result;
        }

        /// <summary>
        /// Parses an ADMX file and its ADML file into an administrative template
        /// </summary>
        /// <returns>Basic Web Message</returns>
        [HttpGet]
        [Route("admxadmlfiles")]
        public WebMessage GetAdmxAndAdmlFiles([FromQuery] string admx, [FromQuery] string adml, [FromQuery] string gpoId)
        {
            var result = CreateSuccessMessage();

            try
            {
                // Declared outside the lambda because the parse result is assigned inside the
                // impersonation callback and read after it.
                AdministrativeTemplateClientSide template = null;

                var admxFileNameAndPath = admx;
                var admlFileNameAndPath = adml;

                // Impersonation happens only when the session's credentials are Windows
                // credentials; any other credential type, or none, parses under the service's own
                // identity. The using disposes the impersonator once the callback finishes.
                if (GetCurrentCredentials() is IWindowsCredentials creds)
                {
                    using (IImpersonator i = _impersonationFactory.Create(creds))
                    {
                        i.Impersonate(token =>
                        {
                            template = _fileManager.ParseAdmxAndAdmlFile(admxFileNameAndPath, admlFileNameAndPath, gpoId);
                        });
                    }
                }
                else
                {
                    template = _fileManager.ParseAdmxAndAdmlFile(admxFileNameAndPath, admlFileNameAndPath, gpoId);
                }

                result.Tag = template;
            }
            catch (Exception e)
            {
                result = CreateErrorMessage(e);
            }

            return result;
        }

        /// <summary>
        /// Parses an ADMX file and its ADML file and applies the set states of the given template
        /// </summary>
        /// <returns>Basic Web Message</returns>
        [HttpPost]
        [Route("admxadmlfilesUpdate")]
        public WebMessage GetAdmxAndAdmlWithUpdateFiles([FromQuery] string admx, [FromQuery] string adml, [FromQuery] string gpoId, [FromQuery] string adminTemp, [FromBody] AdministrativeTemplate administrativeTemplateInput)
        {
            var result = CreateSuccessMessage();

            try
            {
                // A missing body returns the success message with no Tag, and neither file is
                // parsed.
                if (administrativeTemplateInput == null)
                    return result;

                // Converts the client's template to server-side form so that its settings can be
                // matched by Id against a fresh parse.
                var defaultTemplate = _fileManager.AdministrativeTemplateToServerSide(administrativeTemplateInput);

                AdministrativeTemplateServerSide admxTemplateServerUpdated = null;
                var admxFileNameAndPath = admx;
                var admlFileNameAndPath = adml;

                if (GetCurrentCredentials() is IWindowsCredentials creds)
                {
                    using (IImpersonator i = _impersonationFactory.Create(creds))
                    {
                        i.Impersonate(token =>
                        {
                            // The files are parsed again from disk so that the response reflects
                            // the current ADMX/ADML content, with the client's states applied on
                            // top.
                            admxTemplateServerUpdated = _fileManager.ParseAdmxAndAdmlFileServerSide(admxFileNameAndPath, admlFileNameAndPath, gpoId);
                        });
                    }
                }
                else
                {
                    admxTemplateServerUpdated = _fileManager.ParseAdmxAndAdmlFileServerSide(admxFileNameAndPath, admlFileNameAndPath, gpoId);
                }

                // Only settings whose State has a value are carried over, and each is mapped onto
                // the parsed setting with the same Id. For example, if the input has A (state
                // set), B (state null) and C (state set but absent from the ADMX), only A is
                // applied; B is ignored and C is dropped without notice.
                foreach (var item in defaultTemplate.Settings.Where(x => x.State.HasValue))
                {
                    // FirstOrDefault means that if the parsed template holds duplicate Ids, only
                    // the first of them receives the mapped values.
                    var setting = admxTemplateServerUpdated.Settings.FirstOrDefault(x => x.Id == item.Id);
                    if (setting != null)
                    {
                        item.MapTo(setting);
                    }
                }

                // The merged server-side template is converted back to the client-side shape
                // before it is returned.
                var adminTemplate = _fileManager.ServerSideTemplateToClientSide(admxTemplateServerUpdated);

                result.Tag = adminTemplate;
            }
            catch (Exception e)
            {
                result = CreateErrorMessage(e);
            }

            return result;
        }

        /// <summary>
        /// Picks the cloud type from the path prefix, then returns the first stored credential of
        /// that type that can browse the full path. If none can, it returns the first credential
        /// that can browse a nearby probe directory, and if neither exists it returns null. It
        /// throws when the user has no credentials of that type at all.
        /// </summary>
        private CloudCredential GetCloudCredentialForPath(string path)
        {
            CloudCredential result = null;

            var prefix = path.Substring(0, 3).ToLower();

            CloudCredentialType cloudCredentialType;

            // "az:" selects Azure and "gs:" or "go:" selects Google Cloud. Every other prefix,
            // "s3:" included, falls through to Amazon S3.
            switch (prefix)
            {
                case "az:":
                    cloudCredentialType = CloudCredentialType.Azure;
                    break;
                case "gs:":
                case "go:":
                    cloudCredentialType = CloudCredentialType.GoogleCloud;
                    break;
                default:
                    cloudCredentialType = CloudCredentialType.AmazonS3;
                    break;
            }

            // The credentials are restricted to the chosen type and fetched for the current user
            // id.
            FilterDefinition<CloudCredential> filter =
                Builders<CloudCredential>.Filter.Eq(cc => cc.Type, cloudCredentialType);

            var creds = _cloudCredentialManager.GetAll(CurrentUserId(), filter);

            // An empty list throws here with its own message, which keeps it apart from the null
            // result that callers reject with "No valid cloud credentials found".
            if (creds.Count == 0)
            {
                throw new InvalidOperationException("No cloud credentials defined.");
            }

            // We don't know exactly which specific cred should be used to access _this_ path
            // but there is a clever way we can figure this out.
            // Basically search up the tree until you find a folder you can browse in.
            // At that point you'll know the correct cred to use.

            // Get the path of a directory that SHOULD be browsable.
            // ex. for path s3://bucket/a/b/c/d.exe, this would be s3://bucket/a/b/c/
            string probablePath = _cloudManager.GetCloudCredentialProbePath(path);

            // Holds the first credential that can only browse the probe path. It is used when no
            // credential can browse the exact path.
            CloudCredential fallbackCredential = null;

            // Credentials are tried in the order GetAll returns them, so that order decides which
            // one wins when several qualify. Each is fetched again by Id, and that fetched object
            // is the one probed and returned.
            foreach (var cred in creds)
            {
                var accessibleCred = _cloudCredentialManager.GetById(CurrentUserId(), cred.Id);
                // A match on the full path ends the search at once, and this beats any fallback
                // already found.
                if (_cloudManager.CanBrowse(path, accessibleCred))
                {
                    result = accessibleCred;
                    break;
                }

                // If we find a fake path that the cred can browse save it for fallback
                // Will use a fallback without permission to browse the full path specified in case
                // user only has read permission at higher level.
                if (fallbackCredential == null && probablePath.IsNotEmpty() && probablePath != path
                    && _cloudManager.CanBrowse(probablePath, accessibleCred))
                {
                    // A fallback is recorded only once, only for a non-empty probe path that
                    // differs from the path itself, and only if that probe path is browsable. So
                    // each credential costs at most two CanBrowse calls.
                    fallbackCredential = accessibleCred;
                }
            }

            // Default to the fallback credential
            return result ?? fallbackCredential;
        }

        /// <summary>
        /// Browse a file system
        /// </summary>
        /// <param name="directoriesOnly">Whether only directories are returned</param>
        /// <param name="path">Path to use as the browse root</param>
        /// <param name="searchPattern">A filter applied to the results</param>
        /// <returns>Basic Web Message</returns>
        [HttpGet]
        [Route("filebrowse")]
        public WebMessage GetFileBrowse([FromQuery] bool? directoriesOnly, [FromQuery] string path, [FromQuery] string searchPattern)
        {
            var results = CreateSuccessMessage();

            try
            {
                // A missing query value is treated as false, so files and directories are both
                // returned.
                directoriesOnly ??= false;

                // An empty path browses the machine's own UNC root; for example, MachineName
                // "SRV01" gives @"\\SRV01".
                var browsePath = path.IsEmpty() ? $@"\\{EnvironmentUtility.MachineName}" : path;

                IList<FileSystemInfo> items = null;

                // The user wants us to browse a cloud path
                if (_cloudManager.PathIsCloud(browsePath))
                {
                    // Cloud browsing uses the resolved cloud credential, not Windows
                    // impersonation, and searchPattern is not passed to it.
                    CloudCredential credential = GetCloudCredentialForPath(browsePath);

                    // A null credential means neither the exact path nor its probe path was
                    // browsable with any stored credential.
                    if (credential == null)
                    {
                        throw new InvalidOperationException("No valid cloud credentials found for the provided path.");
                    }

                    IList<IFileSystemInfoProxy> cloudItems = _cloudManager.Browse(credential, browsePath, directoriesOnly.Value);
                    // The whole cloud listing goes back in a single WrapGridResults call, with its
                    // count passed alongside 1.
                    results.Tag = WrapGridResults(cloudItems.ToList(), cloudItems.Count, 1, cloudItems.Count);
                }
                // User wants to browse a local path
                else
                {
                    // Local browsing runs under the session's Windows identity when one exists, so
                    // share permissions are those of the user and not of the service.
                    if (GetCurrentCredentials() is IWindowsCredentials creds)
                    {
                        using (IImpersonator i = _impersonationFactory.Create(creds))
                        {
                            i.Impersonate(token =>
                            {
                                items = _fileManager.Browse(browsePath, directoriesOnly.Value, searchPattern);
                            });
                        }
                    }
                    else
                    {
                        items = _fileManager.Browse(browsePath, directoriesOnly.Value, searchPattern);
                    }

                    // OrderBy on a bool puts false before true, so files are listed ahead of
                    // directories. The sort is stable, so each group keeps the order that Browse
                    // returned.
                    items = items.OrderBy(f => f is DirectoryInfo).ToList();
                    // Each FileSystemInfo is wrapped in a proxy before going into the grid result.
                    results.Tag = WrapGridResults(items.Select(x => new FileSystemInfoProxy(x)).ToList(), items.Count, 1, items.Count);
                }
            }
            catch (Exception e)
            {
                results = CreateErrorMessage(e);
            }

            return results;
        }

        /// <summary>
        /// Get a list of printers
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("printers")]
        public WebMessage GetPrinters([FromQuery] string server)
        {
            var results = CreateSuccessMessage();

            try
            {
                IList<string> printers = null;

                // An empty server value lists printers on this machine.
                var printServer = server.IsEmpty() ? EnvironmentUtility.MachineName : server;

                _logger.Info("Retrieving printers for: {0}", printServer);

                // Acquire a credential if available
                if (GetCurrentCredentials() is IWindowsCredentials creds)
                {
                    using (IImpersonator i = _impersonationFactory.Create(creds))
                    {
                        i.Impersonate(token =>
                        {
                            // The printer search runs under the user's identity so that remote
                            // print servers see the user's rights.
                            printers = _printerManager.Search(printServer);
                        });
                    }
                }
                else
                {
                    printers = _printerManager.Search(printServer);
                }

                // Names are sorted with the default string comparer, which is culture-sensitive,
                // before being wrapped.
                printers = printers.OrderBy(p => p).ToList();

                // Each printer name becomes a proxy holding only its Name.
                results.Tag = WrapGridResults(printers.Select(x => new Model.Server.Server.PrinterProxy()
                {
                    Name = x
                }).ToList(), printers.Count, 1, printers.Count);
            }
            catch (Exception e)
            {
                results = CreateErrorMessage(e);
            }

            return results;
        }

        /// <summary>
        /// Get registry entries from a registry file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("registryfile")]
        public WebMessage GetRegistryFile([FromQuery] string path)
        {
            var results = CreateSuccessMessage();

            try
            {
                IRegistryFile registryFile = null;

                // Acquire a credential if available
                if (GetCurrentCredentials() is IWindowsCredentials creds)
                {
                    using (IImpersonator i = _impersonationFactory.Create(creds))
                    {
                        i.Impersonate(token =>
                        {
                            // Unlike the shortcut and FlexApp readers, a failed registry parse
                            // here has no retry against a temporary copy; the exception goes
                            // straight to the outer catch.
                            registryFile = _fileManager.ParseRegistryFile(path);
                        });
                    }
                }
                else
                {
                    registryFile = _fileManager.ParseRegistryFile(path);
                }

                // The parsed registry file is flattened into the entries that the response
                // carries.
                results.Tag = registryFile.RegistryFileToRegistryEntries();
            }
            catch (Exception e)
            {
                results = CreateErrorMessage(e);
            }

            return results;
        }

        /// <summary>
        /// Get flexapppackage xml entries from a flexapppackage file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("flexapppackagexml")]
        public WebMessage GetFlexAppPackageXml([FromQuery] string path)
        {
            var results = CreateSuccessMessage();

            try
            {
                FlexAppPackageUtility.Package flexAppPackageFile = null;

                // Cloud package files are read as text through the resolved credential and parsed
                // from that content, with no impersonation.
                if (_cloudManager.PathIsCloud(path))
                {
                    CloudCredential credential = GetCloudCredentialForPath(path);

                    if (credential == null)
                    {
                        throw new InvalidOperationException("No valid cloud credentials found for the provided path.");
                    }

                    var xmlContent = _cloudManager.FileReadAllTextWithFullUrl(credential, path);

                    flexAppPackageFile = FlexAppPackageUtility.ParseFileContent(xmlContent);
                    flexAppPackageFile.FilePath = path.Substring(0, path.LastIndexOf("/"));
                    // The package type is set explicitly on the cloud branch only; the local
                    // branch leaves whatever the parser produced.
                    flexAppPackageFile.PackageType = PackageType.FlexApp;

                    results.Tag = FlexAppPackageUtility.ToFlexAppPackage(flexAppPackageFile);
                }
                else
                {
                    // Acquire a credential if available
                    if (GetCurrentCredentials() is IWindowsCredentials creds)
                    {
                        using (IImpersonator i = _impersonationFactory.Create(creds))
                        {
                            i.Impersonate(token =>
                            {
                                // The first attempt parses the file in place under impersonation.
                                // On failure, both warnings are logged and the file is parsed
                                // again from a temporary copied file that the using disposes
                                // afterwards. A second failure escapes to the outer catch.
                                try
                                {
                                    flexAppPackageFile = FlexAppPackageUtility.ParseFile(path);
                                }
                                catch (Exception e)
                                {
                                    _logger.Warn("Could not parse shortcut directly: " + e.Message);
                                    _logger.Warn("Will attempt parsing flexapppackage locally...");

                                    using (var file = new TemporaryCopiedFile(path))
                                    {
                                        flexAppPackageFile = FlexAppPackageUtility.ParseFile(file.TemporaryFullPath);
                                    }
                                }
                            });
                        }
                    }
                    else
                    {
                        // Without Windows credentials there is a single parse attempt and no
                        // temporary-copy retry.
                        flexAppPackageFile = FlexAppPackageUtility.ParseFile(path);
                    }

                    // For local files FilePath is the containing directory; for example,
                    // C:\pkgs\app\pkg.xml gives C:\pkgs\app.
                    flexAppPackageFile.FilePath = new FileInfo(path).DirectoryName;

                    results.Tag = FlexAppPackageUtility.ToFlexAppPackage(flexAppPackageFile);
                }
            }
            catch (Exception e)
            {
                results = CreateErrorMessage(e);
            }

            return results;
        }

        /// <summary>
        /// Get shortcut entries from a shortcut file
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("shortcutlink")]
        public WebMessage GetShortcutLink([FromQuery] string path)
        {
            var results = CreateSuccessMessage();

            try
            {
                IShortcutFile shortcutFile = null;

                // Acquire a credential if available
                if (GetCurrentCredentials() is IWindowsCredentials creds)
                {
                    using (IImpersonator i = _impersonationFactory.Create(creds))
                    {
                        i.Impersonate(token =>
                        {
                            // Same two-step read as the FlexApp reader: a direct parse first, then
                            // a parse of a temporary copy if the direct read throws, with the
                            // retry only on the impersonated branch.
                            try
                            {
                                shortcutFile = _fileManager.ParseShortcutFile(path);
                            }
                            catch (Exception e)
                            {
                                _logger.Warn("Could not parse shortcut directly: " + e.Message);
                                _logger.Warn("Will attempt parsing shortcut locally...");
                                using (var file = new TemporaryCopiedFile(path))
                                {
                                    shortcutFile = _fileManager.ParseShortcutFile(file.TemporaryFullPath);
                                }
                            }
                        });
                    }
                }
                else
                {
                    shortcutFile = _fileManager.ParseShortcutFile(path);
                }

                // Only these six values from the parsed file are copied into the shortcut module
                // returned to the client.
                var shortcutModule = new Shortcut()
                {
                    Name = shortcutFile.Name,
                    Target = shortcutFile.Target,
                    Arguments = shortcutFile.Arguments,
                    Icon = shortcutFile.Icon,
                    IconIndex = shortcutFile.IconIndex,
                    StartIn = shortcutFile.StartIn,
                };

                results.Tag = new ShortcutProxy(shortcutModule);
            }
            catch (Exception e)
            {
                results = CreateErrorMessage(e);
            }

            return results;
        }
        #endregion

        #region POST
        /// <summary>
        /// Imports registry file
        /// </summary>
        /// <param name="file">Uploaded registry file</param>
        /// <returns></returns>
        [HttpPost]
        [Route("registryfile")]
        public WebMessage PostRegistryFile(IFormFile file)
        {
            var results = CreateSuccessMessage();

            try
            {
                // Convert the file
                if (file != null)
                {
                    // The whole upload is buffered in memory and parsed from a byte array, so no
                    // file is written to disk.
                    using (var memoryStream = new MemoryStream())
                    {
                        file.CopyTo(memoryStream);
                        IRegistryFile regFile = _fileManager.ParseRegistryFile(memoryStream.ToArray());
                        // A registry file that parses but holds zero keys is rejected with
                        // RegistryImportException, which the catch turns into an error message.
                        if (regFile.RegistryKeys.Count < 1)
                        {
                            throw new RegistryImportException("No registry entries found.");
                        }
                        regFile.File = file.Name;
                        results.Tag = regFile.RegistryFileToRegistryEntries();
                    }
                }
                else
                {
                    // A missing upload gives the localized parse-failure message rather than an
                    // exception text.
                    results = CreateErrorMessage(Res.CouldNotParseRegistryFile);
                }
            }
            catch (Exception e)
            {
                results = CreateErrorMessage(e);
            }

            return results;
        }

        /// <summary>
        /// Imports printer install CSV
        /// </summary>
        /// <param name="file">Uploaded printer install CSV file</param>
        /// <returns></returns>
        [HttpPost]
        [Route("printerinstallfile")]
        public WebMessage PostPrinterInstallCsvFile(IFormFile file)
        {
            var results = CreateSuccessMessage();

            try
            {
                // Convert the file
                if (file != null)
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        file.CopyTo(memoryStream);
                        // Unlike the registry import, there is no check here for an empty result,
                        // so a CSV with no rows still returns a success message.
                        IPrinterInstallFile printerInstallFile = _fileManager.ParsePrinterInstallFile(memoryStream.ToArray());
                        printerInstallFile.File = file.Name;
                        results.Tag = printerInstallFile.PrinterInstallFileToPrinterInstallEntries();
                    }
                }
                else
                {
                    results = CreateErrorMessage(Res.CouldNotParsePrinterInstallCsvFile);
                }
            }
            catch (Exception e)
            {
                results = CreateErrorMessage(e);
            }

            return results;
        }

        /// <summary>
        /// Restarts the web services
        /// </summary>
        /// <returns>Basic Web Message</returns>
        [HttpPost]
        [Route("restartwebservices")]
        public WebMessage PostRestartWebServices()
        {
            var result = CreateSuccessMessage();

            try
            {
                // The admin claim check comes first inside the try, so when it throws, the catch
                // returns an error and no restart is scheduled.
                this.RequiresClaims("admin");

                // Restart is passed to ThreadUtility.Start as a delegate along with 2000 and is
                // not invoked on this line. Its own exceptions reach this catch only if Start runs
                // it before returning.
                ThreadUtility.Start(_webServiceManager.Restart, 2000);
            }
            catch (Exception e)
            {
                result = CreateErrorMessage(e);
            }

            return result;
        }


        #endregion
    }

}
