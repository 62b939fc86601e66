/*
 * Decides whether a MongoDB node can be updated in place, and checks or replaces the MongoDB
 * certificate so it carries the TLS client-authentication EKU. HasAvailableClusterUpdates compares
 * the installed version with the fixed list from GetAvailableVersions, matching on major.minor,
 * and reports the result through its out parameters. The two certificate methods each build a new
 * Ninject kernel and set the _kernel, _log and _certManager fields before reading the certificate
 * that mongod.cfg names. RecreateMongoCertificateWithClientAuthSetting then removes the setup-made
 * certificate, creates a new one and copies it from My to Root. It writes the new thumbprint to
 * mongod.cfg, calls Restart, and then updates the license server settings with a stop and start of
 * its service.
 */
using ProfileUnity.Host.Setup.Installer;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Ninject;
using IO = System.IO;

namespace ProfileUnity.Installer.CustomActions
{
    /// <summary>
    /// The in-place cluster update check and the client-authentication check of the MongoDB
    /// certificate, which the core custom actions (011) call. They work as the DTF actions'
    /// MongoDbService does, on this helper's session.
    /// </summary>
    internal partial class MongoDbHelper
    {
        /// <summary>
        /// Service name passed to Stop and Start around the license server settings write.
        /// </summary>
        const string PROU_LICENSE_SERVICE_NAME = "ProfileUnity.LicenseServer";

        /// <summary>
        /// The directory the license server settings path is built from.
        /// </summary>
        internal string ProuDirectory => _prouDirectory;

        /// <summary>
        /// A standalone node can always update. A cluster node can update only within its own
        /// major.minor line, and only while that line is not at the latest version this helper's
        /// Upgrade installs while a newer line exists.
        /// </summary>
        internal bool HasAvailableClusterUpdates(string mongoDirectory, out string latestVersion, out ClusterUpdateStatus status)
        {
            // Defaults so both out parameters hold a value on every return path; the catch block
            // assigns them again.
            latestVersion = null;
            status = ClusterUpdateStatus.CannotUpgrade;
            try
            {
                // Anything that is not a cluster can always update, so no version is read.
                if (!GetHasClusterNodes())
                {
                    _session.Log("HasAvailableClusterUpdates-> Not a cluster, updates are always available for standalone", MsiSession.InstallMessage.INFO);
                    // A display string here, not a parseable version.
                    latestVersion = "N/A (standalone)";
                    status = ClusterUpdateStatus.UpdatesAvailable;
                    return true;
                }

                Version currentMongoVersion = GetMongoDbVersion(mongoDirectory);
                _session.Log($"HasAvailableClusterUpdates-> Cluster detected. Current version: {currentMongoVersion}", MsiSession.InstallMessage.INFO);

                // Matches on Major and Minor only, so a current 5.0.20 finds the 5.0.31 entry. It
                // returns null for a line not in the list, such as 3.6.
                Version latestAvailableForMajorMinor = GetLatestVersionForMajorMinor(currentMongoVersion);
                if (latestAvailableForMajorMinor == null)
                {
                    _session.Log($"HasAvailableClusterUpdates-> No installer available for major.minor {currentMongoVersion.Major}.{currentMongoVersion.Minor}", MsiSession.InstallMessage.INFO);
                    latestVersion = currentMongoVersion.ToString();
                    status = ClusterUpdateStatus.CannotUpgrade;
                    return false;
                }

                latestVersion = latestAvailableForMajorMinor.ToString();
                // 7.0.20 against 7.0.26 is an update. An entry without a build number, like 4.2,
                // compares lower than any 4.2 patch release, so a node at 4.2.5 falls through to
                // the checks below.
                if (currentMongoVersion < latestAvailableForMajorMinor)
                {
                    status = ClusterUpdateStatus.UpdatesAvailable;
                    _session.Log($"HasAvailableClusterUpdates-> Latest version for {currentMongoVersion.Major}.{currentMongoVersion.Minor}: {latestAvailableForMajorMinor}, Updates available", MsiSession.InstallMessage.INFO);
                    return true;
                }

                // At the latest of its own line while a newer line exists: a cluster can't move
                // between lines in place.
                Version absoluteLatestVersion = GetAvailableVersions().OrderByDescending(v => v).FirstOrDefault();
                // For example, 5.0.31 or 4.2.5 against the absolute latest 7.0.26 gives
                // CannotUpgrade. 7.0.26 itself, or anything above it, reaches AlreadyAtLatest.
                if (absoluteLatestVersion != null && currentMongoVersion < absoluteLatestVersion)
                {
                    status = ClusterUpdateStatus.CannotUpgrade;
                    _session.Log($"HasAvailableClusterUpdates-> At latest for {currentMongoVersion.Major}.{currentMongoVersion.Minor} ({latestAvailableForMajorMinor}), but newer major.minor available ({absoluteLatestVersion}). Cannot upgrade in cluster.", MsiSession.InstallMessage.INFO);
                    return false;
                }

                status = ClusterUpdateStatus.AlreadyAtLatest;
                _session.Log($"HasAvailableClusterUpdates-> Already at absolute latest version {latestAvailableForMajorMinor}", MsiSession.InstallMessage.INFO);
                return false;
            }
            catch (Exception e)
            {
                // Any failure, such as the version read throwing, is reported as CannotUpgrade
                // with the text "Unknown" rather than rethrown.
                _session.Log($"HasAvailableClusterUpdates-> Error: {e.Message}", MsiSession.InstallMessage.INFO);
                latestVersion = "Unknown";
                status = ClusterUpdateStatus.CannotUpgrade;
                return false;
            }
        }

        /// <summary>
        /// The list holds one entry per major.minor line, so the first match is the only match.
        /// </summary>
        private Version GetLatestVersionForMajorMinor(Version currentVersion)
        {
            return GetAvailableVersions()
                .FirstOrDefault(v => v.Major == currentVersion.Major && v.Minor == currentVersion.Minor);
        }

        /// <summary>
        /// One entry a major.minor line: the versions the stages of Upgrade install.
        /// </summary>
        private static List<Version> GetAvailableVersions()
        {
            // A new list on each call, in ascending order. The absolute latest is found by
            // sorting, not by position.
            return new List<Version>
            {
                new Version(4, 2),
                new Version(4, 4),
                new Version(5, 0, 31),
                new Version(6, 0),
                new Version(7, 0, 26)
            };
        }

        /// <summary>
        /// True when the certificate mongod.cfg names carries the client-authentication EKU;
        /// isCaCert tells whether it is a certificate of the customer's rather than the one setup
        /// made ("ProfileUnity-Mongo").
        /// </summary>
        internal bool IsConfiguredMongoCert_WithClientAuthSetting(string mongoDirectory, out bool isCaCert)
        {
            // Replaces any kernel, log manager and certificate manager already held in these
            // fields.
            _kernel = new StandardKernel(new InstallerOnlySetup(true));
            _log = _kernel.Get<InstallerSessionLogManager>();
            // The log manager writes through this helper's session.
            _log.Session = _session;

            _certManager = _kernel.Get<ICertificateManager>();
            _session.Log($"Check for EKU in Mongo Cert-> Is CertManager Null {_certManager == null}", MsiSession.InstallMessage.INFO);

            // Assigned before any return, as an out parameter must be.
            isCaCert = false;

            MongoConfigFile config = GetConfigFile(mongoDirectory);
            X509Certificate2 mongoCert = _certManager.GetMongoCurrentCertificate(config);

            // A substring test: any subject without this text counts as the customer's
            // certificate.
            if (!mongoCert.Subject.Contains("ProfileUnity-Mongo"))
            {
                isCaCert = true;
                _session.Log("Check for EKU in Mongo Cert-> Custom certificate is configured.", MsiSession.InstallMessage.INFO);
            }

            // The EKU result is returned whichever kind of certificate it is; isCaCert only
            // describes it.
            if (CertificateHasClientAuthEKU(mongoCert))
            {
                _session.Log("Check for EKU in Mongo Cert-> The Mongo certificate contains the required extension; continue.", MsiSession.InstallMessage.INFO);
                return true;
            }

            _session.Log("Check for EKU in Mongo Cert-> The Mongo certificate is missing the necessary EKU setting.", MsiSession.InstallMessage.INFO);
            return false;
        }

        internal static bool CertificateHasClientAuthEKU(X509Certificate2 cert)
        {
            // TLS client authentication
            const string ClientAuthOid = "1.3.6.1.5.5.7.3.2";

            // Looks at every EKU extension on the certificate. A certificate with no EKU extension
            // gives false.
            return cert.Extensions
                .OfType<X509EnhancedKeyUsageExtension>()
                .Any(eku => eku.EnhancedKeyUsages
                    .Cast<Oid>()
                    .Any(oid => oid.Value == ClientAuthOid));
        }

        /// <summary>
        /// MongoDB 7.0.25 and later need the client-authentication EKU. The certificate setup made
        /// is replaced by a new one when it lacks it (mongod.cfg, MongoDB and the license server
        /// follow); a certificate of the customer's without it stops the update.
        /// </summary>
        internal void RecreateMongoCertificateWithClientAuthSetting(string mongoDirectory)
        {
            // Same fresh kernel and field setup as the check above.
            _kernel = new StandardKernel(new InstallerOnlySetup(true));
            _log = _kernel.Get<InstallerSessionLogManager>();
            _log.Session = _session;

            _certManager = _kernel.Get<ICertificateManager>();
            _session.Log($"RecreateMongoCert-> Is CertManager Null {_certManager == null}", MsiSession.InstallMessage.INFO);

            MongoConfigFile config = GetConfigFile(mongoDirectory);
            X509Certificate2 mongoCert = _certManager.GetMongoCurrentCertificate(config);

            // These stay true and false when mongod.cfg names the setup-made certificate.
            bool isDefaultCertificate = true;
            bool isCASigned = false;
            // A null certificate skips this block and returns at the null check below.
            if (mongoCert != null && !mongoCert.Subject.Contains("ProfileUnity-Mongo"))
            {
                // The customer's certificate stays; the license server is given its thumbprint and
                // the certificate setup made, if any, is checked below.
                isDefaultCertificate = false;
                // The customer's certificate is judged before mongoCert is replaced by the
                // setup-made one.
                isCASigned = CertificateHasClientAuthEKU(mongoCert);
                // silent is true, so the installer status line is not changed for this write.
                UpdateMongoThumbprintForLicenseServerFile(mongoCert.GetCertHashString(), true);
                // The setup-made certificate is looked for in the LocalMachine Root store, not
                // read from mongod.cfg.
                mongoCert = _certManager.GetCertificates("localmachine", "root").FirstOrDefault(c => c.Subject.Contains("ProfileUnity-Mongo"));
            }

            // No setup-made certificate exists, so nothing is recreated.
            if (mongoCert == null)
            {
                return;
            }

            // On the customer-certificate path this tests the setup-made root certificate, not the
            // customer's.
            if (CertificateHasClientAuthEKU(mongoCert))
            {
                _session.Log("RecreateMongoCert-> The Mongo certificate contains the required extension; no update needed at this time.", MsiSession.InstallMessage.INFO);
                return;
            }

            // The old thumbprint, taken before removal; the log line after the config update
            // reports this value.
            string mongoCertThumbPrint = mongoCert.GetCertHashString();
            _certManager.RemoveCertificate(mongoCertThumbPrint, true);

            _session.Log("RecreateMongoCert-> Creating Mongo certificate", MsiSession.InstallMessage.INFO);
            // The new certificate's thumbprint drives the config and settings updates below.
            var thumbprint = _certManager.CreateAndAddNewCertificateForMongo();
            _certManager.CopyCertificate(thumbprint, "My", "Root");

            // Order: mongod.cfg first, then Restart, then the license server. Each later step
            // relies on the earlier ones having the new thumbprint.
            if (isDefaultCertificate)
            {
                UpdateMongoThumbprintForMongoConfigFile(mongoDirectory, thumbprint);
                Restart();
                UpdateMongoThumbprintForLicenseServerFile(thumbprint, false);
                _session.Log($"RecreateMongoCert-> The Mongo configuration was updated with a new certificate ({mongoCertThumbPrint}).", MsiSession.InstallMessage.INFO);
            }
            else if (!isCASigned)
            {
                _session.Log("RecreateMongoCert-> The User specified certificate for MongoDb is missing Client Authentication; MongoDb requires this property as of 7.0.25; the update cannot continue.", MsiSession.InstallMessage.INFO);
                throw new Exception("The update cannot continue: please apply a valid certificate for MongoDb.");
            }
        }

        /// <summary>
        /// Puts the thumbprint into the "certificateSelector: thumbprint=" line of mongod.cfg.
        /// </summary>
        private bool UpdateMongoThumbprintForMongoConfigFile(string mongoDirectory, string newThumbprint)
        {
            // Only a file directly in mongoDirectory is considered.
            string configFilePath = IO.Path.Combine(mongoDirectory, CFG_FILE_NAME);
            if (!IO.File.Exists(configFilePath))
            {
                _session.Log($"Mongo Thumbprint update failed: Configuration file not found: {configFilePath}", MsiSession.InstallMessage.INFO);
                return false;
            }

            // SHA1: 40 hex characters
            if (!Regex.IsMatch(newThumbprint, "^[A-Fa-f0-9]{40}$"))
            {
                _session.Log("Mongo Thumbprint update failed: Invalid thumbprint format. Expected 40 hex characters.", MsiSession.InstallMessage.INFO);
                return false;
            }

            string configContent = IO.File.ReadAllText(configFilePath);
            // Group 1 keeps the key and its separator; only the hex run after it is replaced.
            string pattern = @"(certificateSelector:\s*thumbprint=)[A-Fa-f0-9]+";
            if (!Regex.IsMatch(configContent, pattern))
            {
                _session.Log("Mongo Thumbprint update failed: certificateSelector thumbprint line not found in config file.", MsiSession.InstallMessage.INFO);
                return false;
            }

            // Every match is rewritten. The evaluator joins the strings literally, so a thumbprint
            // beginning with digits cannot be read as part of a "$1" substitution reference.
            string updatedContent = Regex.Replace(configContent, pattern, m => m.Groups[1].Value + newThumbprint);
            IO.File.WriteAllText(configFilePath, updatedContent);
            _session.Log($"Mongo Thumbprint updated content: {updatedContent}", MsiSession.InstallMessage.INFO);
            return true;
        }

        /// <summary>
        /// Writes MongoCertStoreThumbprint into the license server's settings and restarts it;
        /// silent leaves the installer's status line alone.
        /// </summary>
        private void UpdateMongoThumbprintForLicenseServerFile(string mongoCertThumbPrint, bool silent = false)
        {
            try
            {
                // Nothing is changed, and no service is stopped, without a hash.
                if (string.IsNullOrEmpty(mongoCertThumbPrint))
                {
                    _session.Log("UpdateMongoThumbprintForLicenseServerFile-> Exiting; certificate hash is missing.", MsiSession.InstallMessage.INFO);
                    return;
                }

                string message = "Updating ProfileUnity License Server settings...";
                _session.Log(message, MsiSession.InstallMessage.INFO);
                if (!silent)
                {
                    Utility.StatusMessage(_session, message);
                }

                // The settings file sits under the ProfileUnity directory in "License Server".
                var settingsFile = IO.Path.Combine(_prouDirectory, @"License Server\ProfileUnity.LicenseServer.exe.xml");
                _session.Log("UpdateMongoThumbprintForLicenseServerFile-> Checking to see if file exists. File: " + settingsFile, MsiSession.InstallMessage.INFO);
                if (!IO.File.Exists(settingsFile))
                {
                    _session.Log("UpdateMongoThumbprintForLicenseServerFile-> The license setup file " + settingsFile + " was not found.", MsiSession.InstallMessage.INFO);
                    // Logged and rethrown by the outer catch, which makes the caller fail.
                    throw new IO.FileNotFoundException("The file " + settingsFile + " was not found.");
                }

                // Loaded before the service stops, so unreadable XML throws while the service is
                // still running.
                XElement root = XElement.Load(settingsFile);
                try
                {
                    // A failed stop is only logged; the settings are still saved and the service
                    // is started.
                    Stop(PROU_LICENSE_SERVICE_NAME);
                }
                catch (Exception ex)
                {
                    _session.Log($"UpdateMongoThumbprintForLicenseServerFile-> There was a problem stopping the service: {ex.Message}", MsiSession.InstallMessage.INFO);
                }

                _session.Log($"RecreateMongoCert-> Updating Mongo Cert with thumbprint: {mongoCertThumbPrint}", MsiSession.InstallMessage.INFO);
                // Adds the setting, or replaces its value when it is already present.
                AddOrReplaceSettingNode(root, "MongoCertStoreThumbprint", mongoCertThumbPrint);
                _session.Log(root.ToString(), MsiSession.InstallMessage.INFO);
                root.Save(settingsFile);
                _session.Log("UpdateMongoThumbprintForLicenseServerFile-> ProfileUnity License Server settings updated.", MsiSession.InstallMessage.INFO);

                // Not guarded like Stop, so a start failure goes to the outer catch and is
                // rethrown.
                Start(PROU_LICENSE_SERVICE_NAME);
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original exception and its stack for the caller.
                _session.Log("UpdateMongoThumbprintForLicenseServerFile-> failed => " + ex.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }
    }
}
