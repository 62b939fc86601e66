/*
 * Serves certificate operations for the server's web API: listing certificates from a store,
 * adding certificates pushed by another cluster node, resetting the web certificate to the
 * automatic one, and importing a password-protected certificate file. Every action starts from a
 * success message and replaces it with an error or alert message when anything in its try block
 * throws, so failures come back as a WebMessage rather than an HTTP error. The write actions call
 * RequiresClaims for "admin" before touching the try block. Adding fans the same certificate bytes
 * out to license servers read from the database, while importing validates the file locally before
 * handing it to the cluster mode manager together with the configured web port.
 */
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Model.Server.Certificate;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ProfileUnity.AspNet.Controllers.Api.Server
{
    /// <summary>
    /// The [controller] token resolves to "certificate", so the actions sit under
    /// api/server/certificate.
    /// </summary>
    [Route("api/server/[controller]")]
    [ApiController]
    public class CertificateController : ApiControllerBase
    {
        private readonly ICertificateManager _certificateManager;
        private readonly IClusterModeManager _clusterModeManager;
        private readonly IDatabaseProuSettings _databaseProuSettings;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IWebServiceManager _webServiceManager;

        /// <summary>
        /// Logging, role, session and message services go to the base class; only the managers used
        /// directly by the actions are kept here.
        /// </summary>
        public CertificateController(ICertificateManager certificateManager,
            IClusterModeManager clusterModeManager,
            IDatabaseProuSettings databaseProuSettings,
            ILogManager logManager,
            IProuDatabaseManager prouDatabaseManager,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _certificateManager = certificateManager;
            _clusterModeManager = clusterModeManager;
            _databaseProuSettings = databaseProuSettings;
            _prouDatabaseManager = prouDatabaseManager;
            _webServiceManager = webServiceManager;
        }


        /// <summary>
        /// Both route values are passed through unchanged to the certificate manager, which decides
        /// how store location and store name are interpreted.
        /// </summary>
        [HttpGet("{location}/{name}")]
        public WebMessage GetCertificates([FromRoute] string location, [FromRoute] string name)
        {
            var message = CreateSuccessMessage();
            try
            {
                var certificates = _certificateManager.GetCertificates(location, name);
                // Sorting uses the shortened Subject that CertificateProxy produces, lower-cased
                // so that case does not affect the order.
                message.Tag = certificates.Select(c => new CertificateProxy(c)).OrderBy(c => c.Subject.ToLower()).ToList();
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Called by another machine that wants this node in the cluster; address names that
        /// machine and the body carries the raw certificate bytes to trust.
        /// </summary>
        [HttpPost("add")]
        public WebMessage PostCertificateAdd([FromQuery] string address, [FromBody] RemoteNodeClusterConfigurationSetup proxy)
        {
            RequiresClaims(new[] { "admin" }); // PUC-8 Requires claims with text from read-only list.
            var message = CreateSuccessMessage();
            Logger.Info("PostCertificateAdd");
            try
            {
                // The null-conditional operators let this log line run before the null check on
                // proxy further down.
                Logger.Info($"PostCertificateAdd certs: {proxy?.Certificates?.Length}");

                if (address.IsEmpty()) throw new ClusterModeException("Need to know which machine requested us to be added into cluster.");
                var uri = address.ToUri().ToString();
                // Only Windows credentials are accepted here; any other credential type, or none,
                // fails the request before a certificate is stored.
                var cred = GetCurrentCredentials() as IWindowsCredentials;
                if (cred == null) throw new InvalidCredentialException("Windows credentials are needed.");
                Logger.Info("Notified to add certificate by user '{0}' on machine '{1}'.", cred.Username, uri);

                if (proxy == null || proxy.Certificates == null) throw new Exception("No certificates were included in request.");

                // Just store all certificates, no need to check and confirm which to store
                foreach (var bytes in proxy.Certificates)
                {
                    Logger.Debug("PostCertificateAdd :: Adding certificate to store.");
                    // A null thumbprint skips the copy, so a certificate is only copied into Root
                    // when AddCertificate returns a thumbprint for it.
                    var thumbprint = _certificateManager.AddCertificate(bytes);
                    if (thumbprint != null)
                    {
                        // Copies the added certificate from the "My" store into the "Root" store.
                        _certificateManager.CopyCertificate(thumbprint, "My", "Root");
                    }
                }
                // The Host header can carry a port, for example "Node1.Local:8443", which becomes
                // "node1.local" so it can be compared with license server addresses.
                var thisHost = Request.Headers["Host"].ToString().ToLower();
                var colon = thisHost.IndexOf(':');
                thisHost = colon == -1 ? thisHost : thisHost.Substring(0, colon); // Not including port number

                // Add this certificate to the licence servers SSL trusted certificates list
                var licenseServers = LicenseServerHelpers.GetLicenseServersFromMongo(_prouDatabaseManager, Logger, true)
                                                         .Where(x => x.ServerAddress.ToLower() != address.ParseServerNameFromUri().ToLower()
                                                                  && x.ServerAddress.ToLower() != thisHost);
                foreach (var ls in licenseServers)
                {
                    Logger.Info("Adding ssl certificates to license server " + ls.ServerAddress);
                    // A failure on one license server is only logged; the loop goes on with the
                    // rest and the request still reports success.
                    try
                    {
                        LicenseServerHelpers.AddSslCertificatesForLicenseServer(Logger, _databaseProuSettings, ls, proxy.Certificates);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error during LicenseServerHelpers.AddSslCertificatesForLicenseServer: " + ex?.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        [HttpPost("default")]
        public WebMessage PostDefault()
        {
            RequiresClaims(new[] { "admin" }); // PUC-8 Requires claims with text from read-only list.
            var message = CreateSuccessMessage(Res.WmCertificateRestoredToDefault);
            try
            {
                // An empty hash already means the automatic certificate, so nothing is saved and
                // an info message is returned instead of the success message.
                if (_webServiceManager.Settings.UserCertificateHash.IsEmpty()) return CreateInfoMessage(Res.WmCertificateAlreadyUsingDefault);
                _webServiceManager.Settings.UserCertificateHash = string.Empty; // Mark to use auto cert
                // The cleared hash only takes effect once it is saved under the
                // WebPortAndCertificates key.
                _webServiceManager.Settings.Save(DatabaseKeyName.WebPortAndCertificates, null);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(Res.WmCouldNotImportCertificate, ex.Message);
            }
            return message;
        }

        /// <summary>
        /// Takes a multipart form: the uploaded file plus an optional password field, which
        /// defaults to an empty string when it is missing.
        /// </summary>
        [HttpPost("import")]
        public WebMessage PostImport([FromForm] string password, IFormFile file)
        {
            RequiresClaims(new[] { "admin" }); // PUC-8 Requires claims with text from read-only list.
            var message = CreateSuccessMessage(Res.WmCertificateHasImported);
            try
            {
                password = password ?? "";

                // Test the certificate being imported
                byte[] fileBytes = null;
                if (file != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        file.OpenReadStream().CopyTo(ms);
                        fileBytes = ms.ToArray();
                    }
                }
                else
                {
                    // A missing file is reported through the general catch below as a
                    // could-not-import error.
                    throw new CertificateImportException();
                }

                try
                {
                    // The file is loaded here only to test it; the raw bytes, not this object, are
                    // what is later passed on for the real import.
                    var certificate = X509CertificateLoader.LoadPkcs12(fileBytes, password);

                    // Basic validation
                    if (certificate.NotAfter < DateTime.Now)
                    {
                        throw new InvalidOperationException($"Certificate expired on {certificate.NotAfter:yyyy-MM-dd HH:mm:ss}");
                    }

                    if (!certificate.HasPrivateKey)
                    {
                        throw new InvalidOperationException("Certificate does not have a private key");
                    }

                    // Chain validation - handle self-signed certificates appropriately
                    bool isSelfSigned = certificate.Subject == certificate.Issuer;
                    if (isSelfSigned)
                    {
                        Logger.Info("Self-signed certificate detected - skipping chain validation");
                    }
                    else
                    {
                        // For non-self-signed certificates, verify chain completely
                        // This will throw if the certificate chain is invalid and cannot be trusted
                        try
                        {
                            // X509Certificate2.Verify builds a chain under the basic validation
                            // policy and returns false instead of throwing when the chain is not
                            // trusted.
                            if (!certificate.Verify())
                            {
                                throw new InvalidOperationException("Certificate chain validation failed - certificate cannot be trusted");
                            }
                            Logger.Info("Certificate chain validation successful");
                        }
                        catch (Exception chainEx)
                        {
                            // This catch also catches the exception thrown just above, so a failed
                            // Verify ends up with the message "Certificate chain validation
                            // failed: Certificate chain validation failed - certificate cannot be
                            // trusted".
                            throw new InvalidOperationException($"Certificate chain validation failed: {chainEx.Message}");
                        }
                    }

                    Logger.Info($"Certificate validation successful: {certificate.Subject} (expires: {certificate.NotAfter:yyyy-MM-dd})");
                    certificate.Dispose();
                }
                catch (Exception validationEx)
                {
                    Logger.Error(validationEx, "Certificate validation failed before import");
                    // A bare throw keeps the original exception type, so the outer handlers still
                    // tell an InvalidDataException apart from other failures.
                    throw; // Re-throw to prevent import of invalid certificate
                }
                // Reached only when every check passed; the current web port is passed along with
                // the bytes and the password.
                _clusterModeManager.UpdateCertification(fileBytes, password, _webServiceManager.Settings.Port);
            }
            catch (InvalidDataException ex)
            {
                // An InvalidDataException becomes an alert showing its own message, while every
                // other failure is reported as a could-not-import error.
                message = CreateAlertMessage(ex.Message);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(Res.WmCouldNotImportCertificate, ex.Message);
            }
            return message;
        }

        /// <summary>
        /// Reduced view of an X509Certificate2 that is returned to the client in the message Tag,
        /// with Issuer and Subject cut down to one readable name.
        /// </summary>
        class CertificateProxy
        {
            public CertificateProxy(X509Certificate2 x509Certificate2)
            {
                // MapTo fills the properties below from the certificate first; the steps after it
                // then overwrite Issuer and Subject.
                x509Certificate2.MapTo(this);
                var issuerParts = RegexUtility.DistinguishNameSplit.Split(Issuer).ToList(); // This turns the string into it's parts.
                // The name comes from the CN component if there is one, otherwise from OU,
                // otherwise from O; if none of them is found the full distinguished name is kept.
                var issuerPart = issuerParts.FirstOrDefault(s => s.Trim().StartsWith("CN=", StringComparison.InvariantCultureIgnoreCase));
                if (issuerPart.IsEmpty()) issuerPart = issuerParts.FirstOrDefault(s => s.Trim().StartsWith("OU=", StringComparison.InvariantCultureIgnoreCase));
                if (issuerPart.IsEmpty()) issuerPart = issuerParts.FirstOrDefault(s => s.Trim().StartsWith("O=", StringComparison.InvariantCultureIgnoreCase));
                if (issuerPart.IsNotEmpty())
                {
                    var index = issuerPart.IndexOf("=");
                    // The value after the first "=" is kept with double quotes removed, so the
                    // issuer "CN=Example CA, O=Example Org" becomes "Example CA".
                    Issuer = issuerPart.Trim().Replace("\"", "").Substring(index + 1);
                }
                var subjectParts = RegexUtility.DistinguishNameSplit.Split(Subject).ToList(); // This turns the string into it's parts.
                // Subject is shortened with the same CN, then OU, then O order as Issuer.
                var subjectPart = subjectParts.FirstOrDefault(s => s.Trim().StartsWith("CN=", StringComparison.InvariantCultureIgnoreCase));
                if (subjectPart.IsEmpty()) subjectPart = subjectParts.FirstOrDefault(s => s.Trim().StartsWith("OU=", StringComparison.InvariantCultureIgnoreCase));
                if (subjectPart.IsEmpty()) subjectPart = subjectParts.FirstOrDefault(s => s.Trim().StartsWith("O=", StringComparison.InvariantCultureIgnoreCase));
                if (subjectPart.IsNotEmpty())
                {
                    var index = subjectPart.IndexOf("=");
                    Subject = subjectPart.Trim().Replace("\"", "").Substring(index + 1);
                }
            }

            public string FriendlyName { get; set; }
            public string Issuer { get; set; }
            public string Subject { get; set; }
            public string Thumbprint { get; set; }
        }
    }
}
