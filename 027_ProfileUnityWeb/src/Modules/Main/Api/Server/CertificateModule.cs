/*
 * Serves authenticated HTTP endpoints for server certificates. They list the certificates in a
 * named store, add certificates sent by another cluster machine and pass them on to license
 * servers, import an uploaded certificate for a cluster node, and clear the custom certificate so
 * the default is used. Each handler starts from a success message and, inside its try block,
 * replaces it with an error or alert message if an exception occurs. The nested CertificateProxy
 * turns each certificate into a small listing row with readable issuer and subject names. Static
 * helpers split host names into tokens so several addresses can be shown without their shared
 * prefix and suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

using Nancy.ModelBinding;

using ProfileUnity.Localization.Properties;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Cluster.Proxies;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Web.Modules.Framework;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    public class CertificateModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Does the certificate work for listing, trust checks, adding and copying between stores.
        /// </summary>
        private readonly ICertificateManager _certificateManager;
        private readonly IDatabaseProuSettings _databaseProuSettings;
        private readonly IProuMongoDbHelpers _prouMongoDbHelpers;
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IClusterProuSettings _clusterProuSettings;
        /// <summary>
        /// Receives imported certificate bytes through UpdateCertification in PostImport.
        /// </summary>
        private readonly IClusterModeManager _clusterModeManager;

        public CertificateModule(ILogManager logManager,
                                 IWebMessageFactory webMessageFactory,
                                 IWebServiceManager webServiceManager,
                                 ISessionManager sessionManager,
                                 IProuDatabaseManager prouDatabaseManager,
                                 IDatabaseProuSettings databaseProuSettings,
                                 IProuMongoDbHelpers prouMongoDbHelpers,
                                 IRoleManager roleManager,
                                 ICertificateManager certificateManager,
                                 ILicenseManager licenseManager,
                                 IFlexDiskManager flexDiskManager,
                                 IClusterProuSettings clusterProuSettings,
                                 IClusterModeManager clusterModeManager) : base(logManager,
                                                                                webMessageFactory,
                                                                                webServiceManager,
                                                                                sessionManager,
                                                                                prouDatabaseManager,
                                                                                roleManager,
                                                                                licenseManager,
                                                                                prouMongoDbHelpers,
                                                                                "server/certificate")
        {
            _certificateManager = certificateManager;
            _databaseProuSettings = databaseProuSettings;
            _prouMongoDbHelpers = prouMongoDbHelpers;
            _flexDiskManager = flexDiskManager;
            _clusterProuSettings = clusterProuSettings;
            _clusterModeManager = clusterModeManager;

            // The list route takes both path segments and passes them straight to the certificate
            // manager as the store location and store name.
            Get["{location}/{name}"] = o => RerouteOrRun(() => GetCertificates(o));
            Post["add"] = o => RerouteOrRun(() => PostCertificateAdd());
            Post["import"] = o => RerouteOrRun(() => PostImport());
            Post["default"] = o => RerouteOrRun(() => PostDefault());
        }

        /// <summary>
        /// Listing row for one certificate; Issuer and Subject are cut from full distinguished
        /// names down to a single readable value.
        /// </summary>
        private class CertificateProxy
        {
            public CertificateProxy(X509Certificate2 x509Certificate2)
            {
                // The parsing below reads Issuer and Subject after this call, so it relies on
                // MapTo having filled them from the certificate.
                x509Certificate2.MapTo(this);

                // Picks the issuer part by priority: a CN= part first, then OU=, then O=,
                // comparing without case after trimming. If none is found, Issuer keeps the full
                // distinguished name.
                var infoSplit = RegexUtility.DistinguishNameSplit.Split(Issuer).ToList();
                var issuerPart = infoSplit.FirstOrDefault(s => s.Trim().StartsWith("CN=", StringComparison.InvariantCultureIgnoreCase));
                if (issuerPart.IsEmpty())
                    issuerPart = infoSplit.FirstOrDefault(s => s.Trim().StartsWith("OU=", StringComparison.InvariantCultureIgnoreCase));
                if (issuerPart.IsEmpty())
                    issuerPart = infoSplit.FirstOrDefault(s => s.Trim().StartsWith("O=", StringComparison.InvariantCultureIgnoreCase));
                // Keeps only the text after the first '=', with double quotes removed; for
                // example, the part CN="Example CA" becomes Example CA.
                if (issuerPart.IsNotEmpty())
                {
                    var index = issuerPart.IndexOf("=");
                    Issuer = issuerPart.Trim().Replace("\"", "").Substring(index + 1);
                }

                // Same CN, then OU, then O choice as for the issuer, applied to the subject.
                var subjectSplit = RegexUtility.DistinguishNameSplit.Split(Subject).ToList();
                var subjectPart = subjectSplit.FirstOrDefault(s => s.Trim().StartsWith("CN=", StringComparison.InvariantCultureIgnoreCase));
                if (subjectPart.IsEmpty())
                    subjectPart = subjectSplit.FirstOrDefault(s => s.Trim().StartsWith("OU=", StringComparison.InvariantCultureIgnoreCase));
                if (subjectPart.IsEmpty())
                    subjectPart = subjectSplit.FirstOrDefault(s => s.Trim().StartsWith("O=", StringComparison.InvariantCultureIgnoreCase));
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

        /// <summary>
        /// Fetches the certificates for the requested location and store, maps each one to a
        /// CertificateProxy and returns them in the message Tag.
        /// </summary>
        private object GetCertificates(dynamic o)
        {
            var msg = CreateSuccessMessage();

            try
            {
                string location = o.location;
                string name = o.name;

                var certList = _certificateManager.GetCertificates(location, name);

                // Sorts by the shortened subject, ignoring case, so the list order does not depend
                // on letter case.
                msg.Tag = certList.Select(c => new CertificateProxy(c))
                                  .OrderBy(c => c.Subject.ToLower())
                                  .ToList();
            }
            catch (Exception e)
            {
                msg = CreateErrorMessage(e);
            }

            return msg;
        }

        /// <summary>
        /// Receives certificates from another machine that is adding this one to a cluster. It
        /// installs any certificate not yet valid and trusted, then sends the same certificates to
        /// the other license servers recorded in Mongo.
        /// </summary>
        private object PostCertificateAdd()
        {
            var msg = CreateSuccessMessage();
            LogManager.Info("PostCertificateAdd");
            try
            {
                ThrowErrorIfNotAuthorized();
                var x = this.Bind<RemoteNodeClusterConfigurationSetup>();
                LogManager.Info($"PostCertificateAdd certs: {x.Certificates.Count()}");
                // The caller's address is required in the query string; it names the requesting
                // machine and later keeps that machine out of the license-server push.
                string remoteAddress = Request.Query.address;
                if (remoteAddress.IsEmpty())
                    throw new ClusterModeException("Need to know which machine requested us to be added into cluster.");
                var remoteHost = remoteAddress.ToUri().ToString();
                // Only Windows credentials are accepted; other credential types or none end the
                // request with an InvalidCredentialException.
                var credentials = this.GetCurrentCredentials() as IWindowsCredentials;
                if (credentials == null) throw new InvalidCredentialException("Windows credentials are needed.");
                LogManager.Info($"Notified to add certificate by user '{credentials.Username}' on machine '{remoteHost}'.");
                if (x == null || x.Certificates == null) throw new Exception("No certificates were included in request.");
                // Certificates that already pass the validity and trust check are skipped, so
                // sending the same set twice does not add them again.
                foreach (var cert in x.Certificates)
                {
                    if (!_certificateManager.IsCertificateValidAndTrusted(cert))
                    {
                        LogManager.Debug($"PostCertificateAdd :: Adding certificate to store.");
                        var thumbprint = _certificateManager.AddCertificate(cert);
                        // A null thumbprint means nothing can be located for copying, so that
                        // certificate is skipped and the loop continues.
                        if (thumbprint == null) continue;
                        // Copies the newly added certificate from the My store into the Root store
                        // so it is also treated as a trusted root.
                        _certificateManager.CopyCertificate(thumbprint, StoreName.My.ToString(), StoreName.Root.ToString());
                    }
                    else
                    {
                        LogManager.Debug($"PostCertificateAdd :: Not adding certificate to store.");
                    }
                }
                // Takes this server's own host name from the Host header, lowercased with any port
                // removed; for example, "Node2.example.com:8000" becomes "node2.example.com".
                var thisHost = Request.Headers.Host.ToLower();
                var portIndex = thisHost.IndexOf(':');
                thisHost = portIndex == -1 ? thisHost : thisHost.Substring(0, portIndex);
                // Excludes both the requesting machine and this server, so certificates go only to
                // the other license servers.
                var servers = LicenseServerHelpers.GetLicenseServersFromMongo(ProuDatabaseManager, LogManager, true).Where(s => s.ServerAddress.ToLower() != remoteAddress.ParseServerNameFromUri().ToLower() && s.ServerAddress.ToLower() != thisHost);
                foreach (var server in servers)
                {
                    LogManager.Info("Adding ssl certificates to license server " + server.ServerAddress);
                    // A failure for one license server is only logged. The loop moves on to the
                    // next server and the overall result stays a success.
                    try
                    {
                        LicenseServerHelpers.AddSslCertificatesForLicenseServer(LogManager, _databaseProuSettings, server, x.Certificates, true);
                    }
                    catch (Exception e)
                    {
                        LogManager.Error("Error during LicenseServerHelpers.AddSslCertificatesForLicenseServer: " + e);
                    }
                }
            }
            catch (Exception e)
            {
                msg = CreateErrorMessage(e);
            }

            return msg;
        }

        /// <summary>
        /// Restores the default web certificate by clearing the stored user certificate hash and
        /// saving the web settings.
        /// </summary>
        private object PostDefault()
        {
            var msg = CreateSuccessMessage(Res.WmCertificateRestoredToDefault);

            try
            {
                ThrowErrorIfNotAuthorized();

                // If no custom certificate hash is set, it returns an info message early and saves
                // nothing.
                if (WebServiceManager.Settings.UserCertificateHash.IsEmpty())
                    return CreateInfoMessage(Res.WmCertificateAlreadyUsingDefault);

                // An empty hash is the value the early check above treats as already using the
                // default.
                WebServiceManager.Settings.UserCertificateHash = string.Empty;
                WebServiceManager.Settings.Save(Public.Enums.DatabaseKeyName.Web);
            }
            catch (Exception e)
            {
                msg = CreateErrorMessage(Res.WmCouldNotImportCertificate, e.Message);
            }

            return msg;
        }

        /// <summary>
        /// Reads an uploaded certificate file and its password from the form, picks the target
        /// cluster node, and passes the bytes to the cluster mode manager together with this web
        /// service's port.
        /// </summary>
        private object PostImport()
        {
            var msg = CreateSuccessMessage(Res.WmCertificateHasImported);

            try
            {
                ThrowErrorIfNotAuthorized();

                // A missing password becomes an empty string, so certificates without a password
                // can still be submitted.
                var password = (string)Request.Form.password ?? "";
                var file = Request.Files.FirstOrDefault();
                var clusterNode = (string)Request.Form.clusterNode ?? "";
                byte[] byteArray = null;

                // Only the first uploaded file is read; its whole stream is buffered into a byte
                // array. With no file, a CertificateImportException ends the request.
                if (file != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        file.Value.CopyTo(ms);
                        byteArray = ms.ToArray();
                    }
                }
                else
                    throw new CertificateImportException();

                // A blank node or the value "Default" (any letter case) means this machine, named
                // by its fully qualified domain name.
                if (string.IsNullOrWhiteSpace(clusterNode) || clusterNode.Equals("Default", StringComparison.OrdinalIgnoreCase))
                    clusterNode = EnvironmentUtility.Fqdn;

                ThrowErrorIfNotAuthorized();

                if (clusterNode.IsEmpty())
                    throw new ClusterModeException("Need to know which machine we are requesting to submit certificate.");

                var clusterNodeUri = clusterNode.ToUri().ToString();
                LogManager.Info($"Submitting certificate for node '{clusterNode}'");

                // The node value is normalized to URI form before the call; the port sent is this
                // server's configured web service port.
                _clusterModeManager.UpdateCertification(clusterNodeUri, byteArray, password, WebServiceManager.Settings.Port);
            }
            catch (InvalidDataException e)
            {
                // InvalidDataException becomes an alert rather than an error message. Its catch
                // must come before the general Exception catch, or C# would reject the unreachable
                // clause.
                msg = CreateAlertMessage(e.Message);
            }
            catch (Exception e)
            {
                msg = CreateErrorMessage(Res.WmCouldNotImportCertificate, e.Message);
            }

            return msg;
        }

        /// <summary>
        /// Builds a label for one site's node addresses. When a site has two or more addresses, it
        /// drops the tokens that all of them share at the start and end; for example,
        /// "node1.corp.local" and "node2.corp.local" give "Site 1: node1, node2" for site index 0.
        /// </summary>
        private static string FormatSiteHosts(List<List<string>> groupedNodeAddresses, int site)
        {
            var fqdns = groupedNodeAddresses[site];
            if (fqdns.Count() > 1)
            {
                //Some nodes in the cluster may be built off of the same template (in which case they would have the same Fqdn)
                //so alwasy apply tokenizing logic and remove common postfix and prefix
                var listsOfTokens = fqdns.Select(a => TokenizeURL(a)).ToList();
                // Removes leading tokens while every list still has one and all of them match the
                // first list's token.
                while (listsOfTokens.All(a => a.Any()) && listsOfTokens.All(a => a.First() == listsOfTokens[0].First()))
                    listsOfTokens = listsOfTokens.Select(a => a.Skip(1).ToList()).ToList();
                // Removes trailing tokens the same way. Both loops stop as soon as any list
                // becomes empty, so First and Last are never called on an empty list.
                while (listsOfTokens.All(a => a.Any()) && listsOfTokens.All(a => a.Last() == listsOfTokens[0].Last()))
                    listsOfTokens = listsOfTokens.Select(a => a.Take(a.Count() - 1).ToList()).ToList();
                fqdns = listsOfTokens.Select(a => a.JoinToString("")).ToList();
            }
            // The site index starts at 0, and the label number is one higher.
            return $"Site {site + 1}: {fqdns.JoinToString(", ")}";
        }
        
        //parses a url and returns a list of strings of tokens (not necessarily valid urls) 
        //eg: www.example.com -> [www], [.], [example], [.], [com]
        //eg: www.google.com:50 -> [www], [.], [google], [.], [com], [:], [50]
        private static List<string> TokenizeURL(string url)
        {
            // Splits the text into runs of name characters, with each other character as its own
            // token; for example, "a..b" gives [a], [.], [.], [b].
            var toReturn = new List<string>();
            var builder = "";
            // Starting true means a separator at the very beginning first adds an empty token; an
            // empty input returns a single empty token.
            var state = true;
            foreach (var character in url)
            {
                var isNameChar = IsNameChar(character);
                if (state && isNameChar)
                    builder += character;
                else
                {
                    // Ends the current token and starts a new one with this character. This
                    // happens at every separator and at the first name character after a
                    // separator.
                    toReturn.Add(builder);
                    builder = character.ToString();
                }
                state = isNameChar;
            }
            // Adds the last token, which the loop never closes because no later character follows
            // it.
            toReturn.Add(builder);
            return toReturn;
        }

        //returns whether character is acceptable in domain name. [A-Za-z0-9-]
        private static bool IsNameChar(char ch)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII, so
            // non-ASCII letters also stay inside name tokens.
            if (char.IsLetterOrDigit(ch)) return true;
            return ch == '-';
        }

    }
}
