using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.Certificate
{
    /// <summary>
    /// Certificates in the local machine stores (Windows 6 and later): the web service's
    /// certificate, the database's TLS certificate and the cluster and licensing certificates
    /// copied between nodes. Port bindings go through "netsh http ... sslcert". Certificates this
    /// product makes carry the organisation "ProfileUnity"; the database's "ProfileUnity-Mongo".
    /// Where the machine stores can't be written (.NET off Windows), the current user's stores
    /// stand in for them and are made when missing.
    /// </summary>
    public class CertificateManagerWin6 : ICertificateManager
    {
        private const string ORGANIZATION = "ProfileUnity";
        private const string MONGO_ORGANIZATION = "ProfileUnity-Mongo";
        private const string MY = "My";
        private const string ROOT = "Root";

        private static readonly Regex _thumbprintSelectorRegex = new Regex(@"thumbprint\s*=\s*""?(?<thumbprint>[0-9a-fA-F]+)""?", RegexOptions.IgnoreCase);
        private static readonly Regex _subjectSelectorRegex = new Regex(@"subject\s*=\s*""?(?<subject>[^""]+)""?", RegexOptions.IgnoreCase);
        private static readonly Regex _boundHashRegex = new Regex(@"Certificate Hash\s*:\s*(?<hash>[0-9a-fA-F]+)", RegexOptions.IgnoreCase);

        private readonly ICommandFactory _commandFactory;
        private readonly ILogManager _logManager;
        private readonly IWebProuSettings _webProuSettings;

        public CertificateManagerWin6(ILogManager logManager, ICommandFactory commandFactory, IWebProuSettings webProuSettings)
        {
            _logManager = logManager;
            _commandFactory = commandFactory;
            _webProuSettings = webProuSettings;
        }

        /// <summary>
        /// The web service's certificate: the user's when one is set, otherwise the generated one.
        /// Null when it is not in the My store.
        /// </summary>
        public X509Certificate2 CurrentCertificate =>
            GetCertificateByThumbprint(_webProuSettings.UserCertificateHash.IsEmpty() ? _webProuSettings.CertificateHash : _webProuSettings.UserCertificateHash);

        #region Stores

        private static X509Store OpenStore(string name, StoreLocation location = StoreLocation.LocalMachine, OpenFlags flags = OpenFlags.ReadWrite)
        {
            var onWindows = OperatingSystem.IsWindows();
            var store = new X509Store(name, onWindows ? location : StoreLocation.CurrentUser);
            store.Open(onWindows ? flags | OpenFlags.OpenExistingOnly : flags);
            return store;
        }

        public X509Certificate2[] GetCertificates(string location, string name)
        {
            var storeLocation = (StoreLocation)Enum.Parse(typeof(StoreLocation), location, true);
            using (var store = OpenStore(name, storeLocation, OpenFlags.ReadOnly))
            {
                return store.Certificates.Cast<X509Certificate2>().ToArray();
            }
        }

        private static X509Certificate2 Find(string storeName, string certHash)
        {
            if (certHash.IsEmpty())
                return null;
            using (var store = OpenStore(storeName, flags: OpenFlags.ReadOnly))
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, certHash, false).Cast<X509Certificate2>().FirstOrDefault();
            }
        }

        public X509Certificate2 GetCertificateByThumbprint(string certHash) => Find(MY, certHash);

        public bool IsCertificateInStore(string certHash) => GetCertificateByThumbprint(certHash) != null;

        public string AddCertificate(byte[] certificate)
        {
            return AddCertificate(certificate, (SecureString)null);
        }

        /// <summary>
        /// Imports into the machine's My store with the private key kept, and returns the
        /// thumbprint.
        /// </summary>
        public string AddCertificate(byte[] certificate, SecureString password)
        {
            // A .pfx brings its private key; a .cer is the public certificate alone.
            var x509 = X509Certificate2.GetCertContentType(certificate) == X509ContentType.Pkcs12
                ? X509CertificateLoader.LoadPkcs12(certificate, password?.ToNormalString(),
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable)
                : X509CertificateLoader.LoadCertificate(certificate);
            using (var store = OpenStore(MY))
            {
                store.Add(x509);
            }
            _logManager.Info("Certificate {0} ({1}) added to the My store.", x509.Thumbprint, x509.Subject);
            return x509.Thumbprint;
        }

        /// <summary>
        /// Imports again with the private key persisted, re-linking a certificate that lost its key.
        /// </summary>
        public void RepairCertificate(byte[] certificate, string password)
        {
            AddCertificate(certificate, password?.ToSecureString());
        }

        public void RepairCertificate(string certHash)
        {
            _commandFactory.CreateCertUtilCommand().WithStore(MY).WithThumbprint(certHash).ExpectOutput().Run();
        }

        /// <summary>
        /// Copies the public certificate; a copy into Root makes the machine trust it.
        /// </summary>
        public void CopyCertificate(string certHash, string srcStoreName, string dstStoreName)
        {
            var certificate = Find(srcStoreName, certHash) ?? throw new CertificateNotFoundException($"Certificate {certHash} is not in the {srcStoreName} store.");
            using (var store = OpenStore(dstStoreName))
            {
                store.Add(X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert)));
            }
            _logManager.Info("Certificate {0} copied from {1} to {2}.", certHash, srcStoreName, dstStoreName);
        }

        /// <summary>
        /// Removes the certificate from Root, and from My too when asked.
        /// </summary>
        public void RemoveCertificate(string certHash, bool includeMyStoreRemoval = false)
        {
            var storeNames = includeMyStoreRemoval ? new[] { ROOT, MY } : new[] { ROOT };
            foreach (var storeName in storeNames)
            {
                RemoveFromStore(storeName, c => c.Thumbprint.EqualsIc(certHash));
            }
        }

        private void RemoveFromStore(string storeName, Func<X509Certificate2, bool> match)
        {
            using (var store = OpenStore(storeName))
            {
                foreach (var certificate in store.Certificates.Cast<X509Certificate2>().Where(match).ToList())
                {
                    _logManager.Info("Removing certificate {0} ({1}) from the {2} store.", certificate.Thumbprint, certificate.Subject, storeName);
                    store.Remove(certificate);
                }
            }
        }

        /// <summary>
        /// "O=ProfileUnity" also matches the database's "O=ProfileUnity-Mongo".
        /// </summary>
        private static bool IsOurs(X509Certificate2 certificate) =>
            certificate.Subject.Contains("O=" + ORGANIZATION);

        private static bool IsLicensing(X509Certificate2 certificate) =>
            certificate.Subject.Contains("License", StringComparison.OrdinalIgnoreCase);

        public void RemoveAllBrisaTecCertificates(bool removeLicensingCerts = false)
        {
            foreach (var storeName in new[] { ROOT, MY })
            {
                RemoveFromStore(storeName, c => IsOurs(c) && (removeLicensingCerts || !IsLicensing(c)));
            }
        }

        /// <summary>
        /// Removes this product's certificates that have expired.
        /// </summary>
        public void RemoveStaleCertificates()
        {
            foreach (var storeName in new[] { ROOT, MY })
            {
                RemoveFromStore(storeName, c => IsOurs(c) && c.NotAfter < DateTime.Now);
            }
        }

        /// <summary>
        /// Removes the certificates whose subject names one of the given nodes, keeping the
        /// database's own certificate.
        /// </summary>
        public void RemoveNonLocalNodeCertificates(MongoConfigFile mongoConfigFile, IEnumerable<string> nodeList)
        {
            var current = GetMongoCurrentCertificate(mongoConfigFile)?.Thumbprint;
            var nodes = nodeList.Where(n => n.IsNotEmpty()).ToList();
            foreach (var storeName in new[] { ROOT, MY })
            {
                RemoveFromStore(storeName, c => !c.Thumbprint.EqualsIc(current) && nodes.Any(n => c.Subject.Contains(n, StringComparison.OrdinalIgnoreCase)));
            }
        }

        #endregion

        #region Creation

        /// <summary>
        /// A new self-signed server certificate for the name, placed in My and trusted through
        /// Root. Returns the thumbprint.
        /// </summary>
        public string CreateAndAddNewCertificate(string issuedTo)
        {
            return CreateAndAdd(issuedTo, ORGANIZATION);
        }

        public string CreateAndAddNewCertificateForMongo()
        {
            return CreateAndAdd(EnvironmentUtility.Fqdn, MONGO_ORGANIZATION);
        }

        private string CreateAndAdd(string issuedTo, string organization)
        {
            using (var key = RSA.Create(2048))
            {
                var request = new CertificateRequest($"CN={issuedTo}, O={organization}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                // Server and client authentication: the database's members authenticate to each
                // other with it.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(issuedTo);
                if (!issuedTo.EqualsIc(EnvironmentUtility.MachineName))
                    names.AddDnsName(EnvironmentUtility.MachineName);
                request.CertificateExtensions.Add(names.Build());

                using (var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10)))
                {
                    var thumbprint = AddCertificate(created.Export(X509ContentType.Pfx));
                    CopyCertificate(thumbprint, MY, ROOT);
                    _logManager.Info("Created certificate {0} for {1}.", thumbprint, issuedTo);
                    return thumbprint;
                }
            }
        }

        public string FindSelfSignedCertificate(string storeName)
        {
            using (var store = OpenStore(storeName, flags: OpenFlags.ReadOnly))
            {
                return store.Certificates.Cast<X509Certificate2>()
                            .Where(c => c.Subject == c.Issuer && IsOurs(c) && !c.Subject.Contains(MONGO_ORGANIZATION))
                            .Where(c => c.GetNameInfo(X509NameType.SimpleName, false).EqualsIc(EnvironmentUtility.Fqdn) && c.NotAfter > DateTime.Now && c.HasPrivateKey)
                            .OrderByDescending(c => c.NotAfter)
                            .FirstOrDefault()?.Thumbprint;
            }
        }

        /// <summary>
        /// Takes a self-signed certificate made earlier for this machine as the web service's.
        /// </summary>
        public string AttachToPreExistingSelfSignedCertifcate()
        {
            var thumbprint = FindSelfSignedCertificate(MY);
            if (thumbprint.IsNotEmpty())
            {
                _webProuSettings.CertificateHash = thumbprint;
                _webProuSettings.Save();
            }
            return thumbprint;
        }

        /// <summary>
        /// Makes sure the web service has a certificate in the My store. A missing one is taken
        /// from an earlier self-signed certificate or made anew; forcing replaces the generated
        /// certificate. The web host serves it itself, so no port binding is made here.
        /// </summary>
        public string EnsureCertificateInstalled(bool forceOverWrite)
        {
            var current = CurrentCertificate;
            string thumbprint;
            if (current != null && !(forceOverWrite && _webProuSettings.UserCertificateHash.IsEmpty()))
            {
                thumbprint = current.Thumbprint;
            }
            else
            {
                thumbprint = forceOverWrite ? null : AttachToPreExistingSelfSignedCertifcate();
                if (thumbprint.IsEmpty())
                {
                    thumbprint = CreateAndAddNewCertificate(EnvironmentUtility.Fqdn);
                    _webProuSettings.CertificateHash = thumbprint;
                    _webProuSettings.Save();
                }
            }

            return thumbprint;
        }

        #endregion

        #region Port bindings

        private static string IpPort(uint port) => $"0.0.0.0:{port}";

        private static Guid ApplicationId =>
            EnvironmentUtility.ApplicationIdOverride != Guid.Empty
                ? EnvironmentUtility.ApplicationIdOverride
                : Guid.Parse(Assembly.GetEntryAssembly()?.GetCustomAttribute<GuidAttribute>()?.Value ?? Guid.Empty.ToString());

        public void AddSslCertificateToPort(string certHash, uint port)
        {
            _logManager.Info("Binding certificate {0} to port {1}.", certHash, port);
            _commandFactory.CreateNetshCommand()
                .WithArguments(NetshArgument.Http, NetshArgument.Add, NetshArgument.Sslcert)
                .WithIpport(IpPort(port))
                .WithCertificateHash(certHash)
                .WithAppId(ApplicationId)
                .WithClientCertNegotiation(_webProuSettings.EnforceClientCertificate)
                .ExpectOutput()
                .Run();
        }

        public void DeleteSslCertificateFromPorts(params uint[] ports)
        {
            foreach (var port in ports)
            {
                try
                {
                    _commandFactory.CreateNetshCommand()
                        .WithArguments(NetshArgument.Http, NetshArgument.Delete, NetshArgument.Sslcert)
                        .WithIpport(IpPort(port))
                        .ExpectOutput()
                        .Run();
                }
                catch (CommandErrorException e)
                {
                    // Nothing bound to the port is the state asked for.
                    _logManager.Debug("No certificate binding removed from port {0}: {1}", port, e.Message);
                }
            }
        }

        public bool IsCertificateBoundToPort(string certHash, uint port)
        {
            try
            {
                var output = _commandFactory.CreateNetshCommand()
                    .WithArguments(NetshArgument.Http, NetshArgument.Show, NetshArgument.Sslcert)
                    .WithIpport(IpPort(port))
                    .ExpectOutput()
                    .Run();
                var match = _boundHashRegex.Match(output);
                return match.Success && match.Groups["hash"].Value.EqualsIc(certHash);
            }
            catch (CommandErrorException)
            {
                return false;
            }
        }

        public void ResolvePort(string certHash, uint port)
        {
            ResolvePort(certHash, false, port);
        }

        /// <summary>
        /// Binds the certificate to the port unless it already is; forceRemoval rebinds it anyway.
        /// </summary>
        public void ResolvePort(string certHash, bool forceRemoval, uint port)
        {
            if (!forceRemoval && IsCertificateBoundToPort(certHash, port))
                return;
            DeleteSslCertificateFromPorts(port);
            AddSslCertificateToPort(certHash, port);
        }

        #endregion

        #region Database certificates

        /// <summary>
        /// The certificate the database's TLS settings select, by thumbprint or subject; null when
        /// TLS is off or it is not in the My store.
        /// </summary>
        public X509Certificate2 GetMongoCurrentCertificate(MongoConfigFile mongoConfigFile)
        {
            var selector = mongoConfigFile?.Net?.Tls?.CertificateSelector ?? mongoConfigFile?.Net?.Ssl?.CertificateSelector;
            if (selector.IsEmpty())
                return null;

            var thumbprint = _thumbprintSelectorRegex.Match(selector);
            if (thumbprint.Success)
                return Find(MY, thumbprint.Groups["thumbprint"].Value);

            var subject = _subjectSelectorRegex.Match(selector);
            if (!subject.Success)
                return null;
            using (var store = OpenStore(MY, flags: OpenFlags.ReadOnly))
            {
                return store.Certificates.Find(X509FindType.FindBySubjectName, subject.Groups["subject"].Value, false)
                            .Cast<X509Certificate2>().OrderByDescending(c => c.NotAfter).FirstOrDefault();
            }
        }

        /// <summary>
        /// The database certificates this machine trusts: its own and those of the other nodes.
        /// </summary>
        public X509Certificate2[] GetMongoCertificates(MongoConfigFile mongoConfigFile)
        {
            var current = GetMongoCurrentCertificate(mongoConfigFile);
            var trusted = GetCertificates(nameof(StoreLocation.LocalMachine), ROOT).Where(c => c.Subject.Contains(MONGO_ORGANIZATION));
            return (current == null ? trusted : trusted.Prepend(current)).GroupBy(c => c.Thumbprint).Select(g => g.First()).ToArray();
        }

        /// <summary>
        /// The public part of the database's own certificate, for another node to trust.
        /// </summary>
        public byte[] ExportMongoCertificate(MongoConfigFile mongoConfigFile)
        {
            return GetMongoCurrentCertificate(mongoConfigFile)?.Export(X509ContentType.Cert);
        }

        public byte[][] ExportMongoCertificates(MongoConfigFile mongoConfigFile)
        {
            return GetMongoCertificates(mongoConfigFile).Select(c => c.Export(X509ContentType.Cert)).ToArray();
        }

        /// <summary>
        /// The public certificates in Root issued to the given licence servers.
        /// </summary>
        public IEnumerable<byte[]> ExportLicensingCertificates(IEnumerable<LicenseServerContactAddress> licenseServers)
        {
            var addresses = licenseServers.Select(l => l.ServerAddress).Where(a => a.IsNotEmpty()).ToList();
            return GetCertificates(nameof(StoreLocation.LocalMachine), ROOT)
                .Where(c => addresses.Any(a => c.GetNameInfo(X509NameType.SimpleName, false).EqualsIc(a) || c.GetNameInfo(X509NameType.DnsName, false).EqualsIc(a)))
                .Select(c => c.Export(X509ContentType.Cert))
                .ToList();
        }

        #endregion

        #region Validation

        public bool IsCertificateValidAndTrusted(byte[] cert)
        {
            return IsCertificateValidAndTrusted(X509CertificateLoader.LoadCertificate(cert));
        }

        /// <summary>
        /// In its validity period and chaining to a trusted root, revocation checked online.
        /// </summary>
        public bool IsCertificateValidAndTrusted(X509Certificate2 cert)
        {
            using (var chain = BuildChain(cert))
            {
                return chain.ChainStatus.All(s => s.Status == X509ChainStatusFlags.NoError);
            }
        }

        private static X509Chain BuildChain(X509Certificate2 cert)
        {
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            chain.Build(cert);
            return chain;
        }

        /// <summary>
        /// Checks a smart card (CAC) certificate and returns the user principal name it carries.
        /// With accepted thumbprints set, the certificate or one of its issuers must be among them.
        /// </summary>
        public string ValidateClientCertificate(X509Certificate2 clientCert)
        {
            if (clientCert == null)
                throw new ClientCertificateException("No client certificate was presented.");

            using (var chain = BuildChain(clientCert))
            {
                var problems = chain.ChainStatus.Where(s => s.Status != X509ChainStatusFlags.NoError).ToList();
                if (problems.Any())
                    throw new ClientCertificateException("The client certificate is not valid: " + string.Join("; ", problems.Select(s => s.StatusInformation.Trim())));

                var accepted = _webProuSettings.CacCertificateThumbprints;
                if (accepted != null && accepted.Count > 0 &&
                    !chain.ChainElements.Cast<X509ChainElement>().Any(e => accepted.Any(t => t.EqualsIc(e.Certificate.Thumbprint))))
                    throw new ClientCertificateException("The client certificate is not issued by an accepted certificate.");
            }

            var principal = clientCert.GetNameInfo(X509NameType.UpnName, false);
            if (principal.IsEmpty())
                throw new ClientCertificateException("The client certificate carries no user principal name.");
            return principal;
        }

        #endregion
    }
}
