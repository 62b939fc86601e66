/*
 * Exposes the server-side API routes of an authenticated Nancy module: listing files and printers,
 * parsing ADMX/ADML templates, registry files, shortcuts and FlexApp package XML, reading uploaded
 * registry and printer CSV files, reporting server details and restarting the web services. Every
 * route handler starts with a success WebMessage, stores its payload in Tag, and swaps in an error
 * message built from any exception it catches, so failures come back as messages and never escape
 * the handler. Most file access is wrapped in impersonation of the caller's Windows credentials
 * when those are available. Paths that the cloud manager recognises go to cloud storage instead,
 * using a credential picked by GetCloudCredentialForPath. The only state the handlers share is the
 * injected managers held in readonly fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using AutoMapper;

using Nancy;
using Nancy.ModelBinding;

using ProfileUnity.Mongo.Db;

using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FileSystem;
using ProfileUnity.Public.Interfaces.FileSystem.PrinterInstall;
using ProfileUnity.Public.Interfaces.FileSystem.Registry;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Printer;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Web.Extensions;
using ProfileUnity.Web.Prou.Proxies;
using ProfileUnity.Web.Server.Proxies;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.FileSystem.Shortcut;
using ProfileUnity.Public.Interfaces.Security.Credentials;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    /// <summary>
    /// Each route is registered in the constructor as a lambda that passes its handler to
    /// RerouteOrRun. The handlers are private and are reached only through these routes.
    /// </summary>
    public class ServerModule : AuthenticatedApiModule
    {
        #region Constructor(s)
		/// <summary>
		/// Injected services the handlers use directly. The license manager is also passed to the
		/// base constructor, and this field holds the same instance.
		/// </summary>
		private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IFileManager _fileManager;
        private readonly IImpersonationFactory _impersonationFactory;
        private readonly ILicenseManager _licenseManager;
        private readonly IPrinterManager _printerManager;
        private readonly ICloudManager _cloudManager;
        private readonly ICloudCredentialManager _cloudCredentialManager;

        /// <summary>
        /// Stores the injected services, then registers routes. A route handler may read a field
        /// only if that field is assigned before this point, which is why the assignments come
        /// first.
        /// </summary>
        public ServerModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager,
                            ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, ILicenseManager licenseManager,
                            IImpersonationFactory impersonationFactory, IActiveDirectoryManager activeDirectoryManager, IFileManager fileManager,
                            IPrinterManager printerManager, ICloudManager cloudManager, ICloudCredentialManager cloudCredentialManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "server")
        {
            _licenseManager = licenseManager;
            _impersonationFactory = impersonationFactory;
            _activeDirectoryManager = activeDirectoryManager;
            _fileManager = fileManager;
            _printerManager = printerManager;
            _cloudManager = cloudManager;
            _cloudCredentialManager = cloudCredentialManager;

            //
            // These routes shouldn't require any custom policy or agreement
            //  attributes beyond authenticated user middleware.
            //
            Get["about"] = o => RerouteOrRun(() => GetAbout());
            // Records the caller's agreement to the security policy by tagging the current
            // session.
            Get["security/agree"] = o => RerouteOrRun(() => GetSecurityAgree());
            Get["filebrowse"] = o => RerouteOrRun(() => GetFileBrowse());
            Get["flexapppackagexml"] = o => RerouteOrRun(() => GetFlexAppPackageXml());
            Get["shortcutlink"] = o => RerouteOrRun(() => GetShortcutLink());
            Get["registryfile"] = o => RerouteOrRun(() => GetRegistryFile());
            Get["printers"] = o => RerouteOrRun(() => GetPrinters());
            Get["admxadmlfiles"] = o => RerouteOrRun(() => GetAdmxAndAdmlFiles());
            // This POST route returns a re-parsed template. The client posts its edited template
            // and gets back a fresh parse of the template files with those edits laid over it.
            Post["admxadmlfilesUpdate"] = o => RerouteOrRun(() => GetAdmxAndAdmlWithUpdateFiles());
            Post["registryfile"] = o => RerouteOrRun(() => PostRegistryFile());
            Post["printerinstallfile"] = o => RerouteOrRun(() => PostPrinterInstallCsvFile());
            Post["restartwebservices"] = o => RerouteOrRun(() => PostRestartWebServices());
        }
        #endregion

        #region Private Method(s)
        /// <summary>
        /// Adds the "secure-policy-agreed" tag to the session identified by SessionId. If AddTag
        /// throws, the caller receives an error message and no tag is assumed.
        /// </summary>
        private object GetSecurityAgree()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                SessionManager.AddTag(SessionId, "secure-policy-agreed");
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Builds a snapshot of server and process details. Each value is paired with a display
        /// label through PerformanceSpec.
        /// </summary>
        private object GetAbout()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                // The two start times are sent as milliseconds since EpochDateTime, measured in
                // UTC, so the client can turn them into dates. ServerTime is text in
                // invariant-culture format.
                AboutInformationProxy info = new AboutInformationProxy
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

                // The domain controller lookup gets its own try block. If it fails, the rest of
                // the snapshot is still returned, with an empty IP address, and the error is
                // logged.
                try {
                    info.DomainControllerIpAddress = new PerformanceSpec<string>("Domain Controller IP Address", EnvironmentUtility.DomainControllerIpAddress);
                }
                catch (Exception ex) {
                    info.DomainControllerIpAddress = new PerformanceSpec<string>("Domain Controller IP Address", "");
                    LogManager.Error(ex, "Get about");
                }


                msg.Tag = info;
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        // Parse the requested admx and adml files
        private object GetAdmxAndAdmlFiles()
        {
            // Parses the ADMX template and ADML language file named in the query, for the group
            // policy object given by gpoid, and returns the client-side template.
            WebMessage msg = CreateSuccessMessage();
            try
            {

                // Get the incoming request params
                string admxPath = (string)Request.Query.admx;
                string admlPath = (string)Request.Query.adml;
                string id = (string)Request.Query.gpoid;

                // Impersonation pattern shared by every handler here: `as` gives null when the
                // current credentials are absent or are not Windows credentials, and the work then
                // runs under the service's own identity. Otherwise the parse runs inside the
                // Impersonate scope, and both using blocks dispose the scope before the result is
                // used.
                AdministrativeTemplateClientSide template;
                IWindowsCredentials creds = GetCurrentCredentials() as IWindowsCredentials;
                if (creds != null)
                {
                    using (IImpersonator imp = _impersonationFactory.Create(creds))
                    {
                        using (imp.Impersonate())
                        {                            
                            template = _fileManager.ParseAdmxAndAdmlFile(admxPath, admlPath, id);
                        }
                    }
                }
                else
                {                    
                    template = _fileManager.ParseAdmxAndAdmlFile(admxPath, admlPath, id);                    
                }


                msg.Tag = template;

            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }


        // Parse ADMX and ADML files and apply the changed settings of the posted template
        private object GetAdmxAndAdmlWithUpdateFiles()
        {
            // Overlays the user's changes on a fresh parse of the template files. For example, if
            // the posted template sets State on setting "A" only, the result is the newly parsed
            // template with setting "A" replaced by the posted values and every other setting as
            // parsed.
            WebMessage msg = CreateSuccessMessage();
            try
            {
                // Binds the posted body. If binding yields null, the plain success message is
                // returned with no Tag.
                AdministrativeTemplate template = this.Bind<AdministrativeTemplate>();
                if (template == null) { return msg; }

                // Converts the posted template to its server-side form so its Settings can be
                // compared, by Id, with those of the freshly parsed template.
                AdministrativeTemplateServerSide serverModTemplate = _fileManager.AdministrativeTemplateToServerSide(template);

                // Get the incoming request params
                string admxPath = (string)Request.Query.admx;
                string admlPath = (string)Request.Query.adml;
                string id = (string)Request.Query.gpoid;
                string oldTempSetting = (string)Request.Query.adminTemp;

                AdministrativeTemplateServerSide serverTemplate;
                IWindowsCredentials creds = GetCurrentCredentials() as IWindowsCredentials;
                if (creds != null)
                {
                    using (IImpersonator imp = _impersonationFactory.Create(creds))
                    {
                        using (imp.Impersonate())
                        {
                            serverTemplate = _fileManager.ParseAdmxAndAdmlFileServerSide(admxPath, admlPath, id);
                        }
                    }
                }
                else
                {
                    serverTemplate = _fileManager.ParseAdmxAndAdmlFileServerSide(admxPath, admlPath, id);
                }

                // A self-map from TemplateSetting to TemplateSetting, so that Mapper.Map below
                // copies the members of one setting onto another existing instance.
                Mapper.CreateMap<TemplateSetting, TemplateSetting>();

                //changes to ignore setting with no change when bringing in a new ADM update
                var newTemplate = serverModTemplate.Settings.Where(x => x.State != null);
                // Posted settings whose State is null count as unchanged and are skipped. Posted
                // settings with no setting of the same Id in the parsed files are dropped, so only
                // settings that still exist are updated.
                if ((newTemplate != null) && (newTemplate.Any()))
                {
                    foreach (var item in serverModTemplate.Settings.Where(x => x.State != null))
                    {
                        var oldSettingItem = serverTemplate.Settings.FirstOrDefault(x => x.Id == item.Id);
                        if (oldSettingItem != null)
                        {
                            Mapper.Map(item, oldSettingItem);
                        }
                    }
                }

                // The merged server-side template is converted back to the client-side shape
                // returned by GetAdmxAndAdmlFiles.
                var updatedTemplate = _fileManager.ServerSideTemplateToClientSide(serverTemplate);

                msg.Tag = updatedTemplate;

            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Picks a stored cloud credential for a cloud path from the path's first three characters,
        /// lower-cased. "gs:" and "go:" select GoogleCloud, "az:" selects Azure, and anything else
        /// selects None. A path shorter than three characters makes Substring throw.
        /// </summary>
        private CloudCredential GetCloudCredentialForPath(string path)
        {
            CloudCredential cloudcredentialToUse = null;
            CloudCredentialType cloudCredTypeToFind;
            string search = path.Substring(0, 3).ToLower();
            switch (search)
            {
                case "gs:"://Google
                case "go:":
                    cloudCredTypeToFind = CloudCredentialType.GoogleCloud;
                    break;
                case "az:"://Azure
                    cloudCredTypeToFind = CloudCredentialType.Azure;
                    break;
                default:
                    cloudCredTypeToFind = CloudCredentialType.None;
                    break;
            }

            //Try authentication
            IList<CloudCredential> credentialsToTest = _cloudCredentialManager.GetAll(CurrentUserId, cc => cc.Type == cloudCredTypeToFind);
            // When the user has no credentials of the chosen type, this throws. The caller then
            // returns an error message.
            if (credentialsToTest.Count == 0)
                throw new InvalidOperationException("No cloud credentials defined.");
            // Each candidate is reloaded by Id and tested with CanBrowse against the path. The
            // first one that passes is returned. If none passes, the result is null and the
            // callers turn that into an error.
            foreach (CloudCredential cc in credentialsToTest)
            {
                CloudCredential cloudCredentialToTest = _cloudCredentialManager.GetById(CurrentUserId, cc.Id);
                if (_cloudManager.CanBrowse(path, cloudCredentialToTest))
                {
                    cloudcredentialToUse = cloudCredentialToTest;
                    break;
                }
            }

            return cloudcredentialToUse;
        }

        /// <summary>
        /// Lists one directory level, either from cloud storage or from the local or UNC file
        /// system. The list is returned wrapped as grid results.
        /// </summary>
        private object GetFileBrowse()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                // A missing directoriesOnly value is cast to a null bool? and treated as false.
                bool directoriesOnly = ((bool?)Request.Query.directoriesOnly).GetValueOrDefault();
                string path = Request.Query.path;
                string searchPattern = Request.Query.searchPattern;

                // An empty path defaults to the UNC root of this server. For example, on machine
                // WEB01 it becomes \\WEB01.
                if (path.IsEmpty())
                    path = @"\\{0}".F(EnvironmentUtility.MachineName);

                if (_cloudManager.PathIsCloud(path))
                {
                    CloudCredential cloudcredentialToUse = GetCloudCredentialForPath(path);
                    if (cloudcredentialToUse == null)
                        throw new InvalidOperationException("No valid cloud credentials found for the provided path.");
                    IList<IFileSystemInfoProxy> cloudResults = _cloudManager.Browse(cloudcredentialToUse, path, directoriesOnly);
                    // Cloud results are wrapped in the order the cloud manager returned them. The
                    // arguments are 1 and the result count twice.
                    msg.Tag = WrapGridResults<IFileSystemInfoProxy>(cloudResults.ToList<IFileSystemInfoProxy>(), 1, cloudResults.Count, cloudResults.Count);
                }
                else
                {
                    IList<FileSystemInfo> fileSystemResults;
                    IWindowsCredentials creds = GetCurrentCredentials() as IWindowsCredentials;
                    if (creds != null)
                    {
                        using (IImpersonator imp = _impersonationFactory.Create(creds))
                        {
                            using (imp.Impersonate())
                            {
                                fileSystemResults = _fileManager.Browse(path, directoriesOnly, searchPattern);
                            }
                        }
                    }
                    else
                    {
                        fileSystemResults = _fileManager.Browse(path, directoriesOnly, searchPattern);
                    }

                    // OrderBy on a bool puts false before true, so files come before directories.
                    // The sort is stable, so within each group the order from Browse is kept. For
                    // example, [dirA, f1, dirB, f2] becomes [f1, f2, dirA, dirB].
                    fileSystemResults = fileSystemResults
                        .OrderBy(f => f is DirectoryInfo)
                        .ToList();

                    // Each FileSystemInfo is wrapped in a FileSystemInfoProxy, and the list is
                    // wrapped in grid results, in the same way as the cloud branch.
                    msg.Tag = WrapGridResults<FileSystemInfoProxy>(
                        fileSystemResults.Select(x => new FileSystemInfoProxy(x)).ToList(),
                        1, fileSystemResults.Count, fileSystemResults.Count
                    );
                }
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Lists the printers found on a server. When the server query value is empty, this machine
        /// is searched.
        /// </summary>
        private object GetPrinters()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                string server = Request.Query.server;
                
                if (server.IsEmpty())
                    server = EnvironmentUtility.MachineName;

                IWindowsCredentials creds = GetCurrentCredentials() as IWindowsCredentials;


                LogManager.Info("Retrieving printers for: {0}", server);

                IList<string> printers;
                if (creds != null)
                {
                    using (IImpersonator imp = _impersonationFactory.Create(creds))
                    {
                        using (imp.Impersonate())
                        {
                            printers = _printerManager.Search(server);
                        }
                    }
                }
                else
                {
                    printers = _printerManager.Search(server);
                }

                // Sorts the printer names with the default string ordering, then returns each name
                // as a PrinterProxy.
                printers = printers
                    .OrderBy(p => p)
                    .ToList();

                msg.Tag = WrapGridResults<PrinterProxy>(
                    printers.Select(x => new PrinterProxy { Name = x }).ToList(),
                    1, printers.Count, printers.Count
                );
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Parses a registry file at a path the caller supplies, under impersonation when Windows
        /// credentials exist, and returns its entries. Unlike the uploaded-file route, a file with
        /// no keys is not rejected here.
        /// </summary>
        private object GetRegistryFile()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                string path = Request.Query.path;

                IWindowsCredentials creds = GetCurrentCredentials() as IWindowsCredentials;

                IRegistryFile registryFile;
                if (creds != null)
                {
                    using (IImpersonator imp = _impersonationFactory.Create(creds))
                    {
                        using (imp.Impersonate())
                        {
                            registryFile = _fileManager.ParseRegistryFile(path);
                        }
                    }
                }
                else
                {
                    registryFile = _fileManager.ParseRegistryFile(path);
                }

                msg.Tag = registryFile.RegistryFileToRegistryEntries();
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Parses FlexApp package XML. A cloud path is read as text with a matching credential. Any
        /// other path is read as a file, and the result is marked read-only.
        /// </summary>
        private object GetFlexAppPackageXml()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                string path = Request.Query.path;

                FlexAppPackageUtility.Package package;
                if (_cloudManager.PathIsCloud(path))
                {
                    CloudCredential cloudcredentialToUse = GetCloudCredentialForPath(path);
                    if (cloudcredentialToUse == null)
                        throw new InvalidOperationException("No valid cloud credentials found for the provided path.");
                    string fileContents = _cloudManager.FileReadAllTextWithFullUrl(cloudcredentialToUse, path);
                    package = FlexAppPackageUtility.ParseFileContent(fileContents);
                    package.FilePath = path.Substring(0, path.LastIndexOf("/"));
                    package.PackageType = PackageType.Cloud;
                    msg.Tag = package.ToFlexAppPackage();
                }
                else
                {
                    // When impersonated, a failed direct parse is retried on a temporary local
                    // copy. The copy is made inside the same impersonation scope and disposed
                    // right after parsing. Without credentials, no retry is made and a failure
                    // becomes the error message.
                    IWindowsCredentials creds = GetCurrentCredentials() as IWindowsCredentials;

                    if (creds != null)
                    {
                        using (IImpersonator imp = _impersonationFactory.Create(creds))
                        {
                            using (imp.Impersonate())
                            {
                                try
                                {
                                    package = FlexAppPackageUtility.ParseFile(path);
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Warn("Could not parse shortcut directly: " + ex.Message);
                                    LogManager.Warn("Will attempt parsing flexapppackage locally...");

                                    using (TemporaryCopiedFile tempFile = new TemporaryCopiedFile(path, true))
                                    {
                                        package = FlexAppPackageUtility.ParseFile(tempFile.TemporaryFullPath);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        package = FlexAppPackageUtility.ParseFile(path);
                    }

                    package.FilePath = new FileInfo(path).DirectoryName;
                    package.PackageType = PackageType.Stand_ReadOnly;
                    // FilePath is the file's parent directory, from FileInfo.DirectoryName, and
                    // the package type is Stand_ReadOnly.
                    msg.Tag = package.ToFlexAppPackage();
                }
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Reads a shortcut file and returns its name, target, arguments, icon, icon index and
        /// start-in folder.
        /// </summary>
        private object GetShortcutLink()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                string path = Request.Query.path;

                IWindowsCredentials creds = GetCurrentCredentials() as IWindowsCredentials;

                IShortcutFile shortcut;

                // As with the FlexApp handler, only the impersonated branch falls back to a
                // temporary local copy when the direct parse throws.
                if (creds != null)
                {
                    using (IImpersonator imp = _impersonationFactory.Create(creds))
                    {
                        using (imp.Impersonate())
                        {
                            try
                            {
                                shortcut = _fileManager.ParseShortcutFile(path);
                            }
                            catch (Exception ex)
                            {
                                LogManager.Warn("Could not parse shortcut directly: " + ex.Message);
                                LogManager.Warn("Will attempt parsing shortcut locally...");

                                using (TemporaryCopiedFile tempFile = new TemporaryCopiedFile(path, true))
                                {
                                    shortcut = _fileManager.ParseShortcutFile(tempFile.TemporaryFullPath);
                                }
                            }
                        }
                    }
                }
                else
                {
                    shortcut = _fileManager.ParseShortcutFile(path);
                }

                // Copies the parsed fields into a Shortcut model, so the proxy is built from the
                // model and not from the parser's result.
                Shortcut model = new Shortcut
                {
                    Name = shortcut.Name,
                    Target = shortcut.Target,
                    Arguments = shortcut.Arguments,
                    Icon = shortcut.Icon,
                    IconIndex = shortcut.IconIndex,
                    StartIn = shortcut.StartIn,
                };

                msg.Tag = new ShortcutProxy(model);
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Parses only the first uploaded file as a registry file. A request with no file gets the
        /// localized "could not parse registry file" error.
        /// </summary>
        private object PostRegistryFile()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                HttpFile file = Request.Files.FirstOrDefault();
                if (file != null)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        // The upload stream is copied into memory because the parser takes a byte
                        // array.
                        file.Value.CopyTo(stream);
                        IRegistryFile registryFile = _fileManager.ParseRegistryFile(stream.ToArray());
                        // A file that parses but holds no keys is rejected. The exception is
                        // caught below, so the caller receives an error message, not an empty
                        // list.
                        if (registryFile.RegistryKeys.Count < 1)
                            throw new RegistryImportException("No registry entries found.");
                        // The uploaded file's name replaces File on the parsed result before the
                        // entries are built, so the entries carry the name the client sent.
                        registryFile.File = file.Name;
                        msg.Tag = registryFile.RegistryFileToRegistryEntries();
                    }
                }
                else
                {
                    msg = CreateErrorMessage(Res.CouldNotParseRegistryFile);
                }
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Same flow as PostRegistryFile, but for a printer-install CSV upload. There is no check
        /// for empty content, so a file with no rows still returns a success message.
        /// </summary>
        private object PostPrinterInstallCsvFile()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                HttpFile file = Request.Files.FirstOrDefault();
                if (file != null)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        file.Value.CopyTo(stream);
                        IPrinterInstallFile printerInstallFile = _fileManager.ParsePrinterInstallFile(stream.ToArray());
                        printerInstallFile.File = file.Name;
                        msg.Tag = printerInstallFile.PrinterInstallFileToPrinterInstallEntries();
                    }
                }
                else
                {
                    msg = CreateErrorMessage(Res.CouldNotParsePrinterInstallCsvFile);
                }
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Restarts the web services. If the authorization check throws, the error message is
        /// returned and Restart is never started.
        /// </summary>
        private object PostRestartWebServices()
        {
            WebMessage msg = CreateSuccessMessage();
            try
            {
                // Only allow restart from an administrative token
                ThrowErrorIfNotAuthorized();

                // Restart is passed as a delegate to ThreadUtility.Start, together with the value
                // 2000L, and is not called inline. The success message therefore reports that the
                // request was accepted, not how the restart turned out.
                ThreadUtility.Start(WebServiceManager.Restart, 2000L);
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }
        #endregion
    }
}
