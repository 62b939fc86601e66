using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility.Web;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Web;
using System.Net.Security;

namespace ProfileUnity.Public.Utility
{
    public static class LicenseServerHelpers
    {
        #region TryOnLicenseServers

        /// <summary>
        /// Returns true as soon as fn returns true for one server, and false otherwise. The local
        /// server is found by matching both MachineGuid and the lower-cased FQDN. When it is found,
        /// it is the only server tried. When it is not found, every server with a different
        /// MachineGuid is tried in random order. An exception from building the client or from fn
        /// is logged and the next server is tried. The 1500 ms timeout applies to every attempt.
        /// </summary>
        public static bool TryOnLicenseServers(IProuDatabaseManager db, IDatabaseProuSettings settings, ILogManager logManager, Func<WebClientWrapper, bool> fn)
        {
            string resource = "";
            GetAuthUserAndPassword(settings, out var authUser, out var authKey);
            var allLicenseServers = GetLicenseServersFromMongo(db, logManager);
            var thisFqdn = EnvironmentUtility.Fqdn.ToLower();
            var thisMachineGuid = EnvironmentUtility.MachineGuid;
            // Several records can match this machine, so the most recently seen one is used. The
            // address comparison ignores case because both sides are lower-cased.
            var thisServer = allLicenseServers.Where(s => s.MachineGuid == thisMachineGuid && s.ServerAddress.ToLower() == thisFqdn).OrderByDescending(s => s.LastKnownRunningUTC).FirstOrDefault();
            if (thisServer != null)
            {
                try
                {
                    resource = $"https://{thisServer.ServerAddress}:{thisServer.Port}/";
                    logManager.Debug($"Attempting to contact license server at: {resource}");
                    // Note: intentionally low timeout value for local server 
                    var w = new WebClientWrapper(resource, authUser, authKey, timeout: 1500);
                    // If fn returns false, control falls through to return false; the servers in
                    // the else branch are not tried in this case.
                    if (fn(w)) return true;
                }
                catch (Exception ex)
                {
                    logManager.Error($"TryOnLicenseServers via MachineGuid (url:" + resource + ") : " + ex.Message);
                }
            }
            else
            {
                logManager.Warn($"Local License Server machine ({thisFqdn} : {thisMachineGuid}) is not in the list of configured servers; trying other servers.");
                // Drops every record carrying this machine's GUID, including any stored under a
                // different address. The descending order is not kept, because LoadBalance
                // shuffles the list.
                var licenseServers = allLicenseServers.Where(s => s.MachineGuid != thisMachineGuid).OrderByDescending(s => s.LastKnownRunningUTC);
                foreach (var licenseServer in LoadBalance<LicenseServerContactAddress>(licenseServers))
                {
                    logManager.Info("Attempting to contact alternative License Server " + licenseServer.ServerAddress + ".");
                    // Cleared on each pass so the error log never shows the URL left over from an
                    // earlier server.
                    resource = null;
                    try
                    {
                        resource = $"https://{licenseServer.ServerAddress}:{licenseServer.Port}/";
                        logManager.Debug($"Attempting to contact server: {resource}");
                        var w = new WebClientWrapper(resource, authUser, authKey, timeout: 1500);
                        if (fn(w)) return true;
                    }
                    catch (Exception ex)
                    {
                        logManager.Error("TryOnLicenseServers (url: " + resource + ") : " + ex.Message);
                    }
                }
            }

            return false;
        }
        #endregion


        #region GetAuthUserAndPassword

        /// <summary>
        /// Reads the connection string from the settings and parses it with the string overload
        /// below.
        /// </summary>
        public static void GetAuthUserAndPassword(IDatabaseProuSettings databaseProuSettings, out string mongoUser, out string mongoPass)
        {
            GetAuthUserAndPassword(databaseProuSettings.GetConnectionString(), out mongoUser, out mongoPass);
        }

        public static void GetAuthUserAndPassword(string mongoConnStr, out string mongoUser, out string mongoPass)
        {
            var arrComponents = mongoConnStr.Split('/', '@').Where(x => x.Contains(":") && !x.EndsWith(":")).FirstOrDefault()?.Split(':');
            mongoUser = (arrComponents?[0] != null) ? HttpUtility.UrlDecode(arrComponents[0]) : null;
            mongoPass = (arrComponents?[1] != null) ? HttpUtility.UrlDecode(arrComponents[1]) : null;
        }
        #endregion


        #region GetConnectionStringElements

        /// <summary>
        /// Note: logic is similar to GetAuthUserAndPassword, but returns more data.
        /// </summary>

        public static void GetConnectionStringElements(IDatabaseProuSettings databaseProuSettings, out string mongoUser, out string mongoPass, out string mongoServer, ILogManager logManager)
        {
            var connStr = databaseProuSettings.GetConnectionString();

            // The user name and password are masked before the string reaches the log.
            logManager.Info("Trying to contact " + connStr.MaskUrlUsernamePassword("********"));
            var arrComponents = connStr.Substring(connStr.IndexOf('/')).Trim('/').Split(':', '@');
            if (arrComponents != null)
            {
                mongoUser = (arrComponents.Length >= 1) ? HttpUtility.UrlDecode(arrComponents[0]) : null;
                mongoPass = (arrComponents.Length >= 2) ? HttpUtility.UrlDecode(arrComponents[1]) : null;
                mongoServer = (arrComponents.Length >= 3) ? HttpUtility.UrlDecode(arrComponents[2]) : null;
            }
            else
            {
                mongoUser = mongoPass = mongoServer = null;
            }
        }
        #endregion


        #region LoadBalance, Shuffle

        /// <summary>
        /// Copies the input into a new list and shuffles it, so repeated calls spread the load
        /// across servers instead of always hitting the same one first.
        /// </summary>
        private static IEnumerable<T> LoadBalance<T>(IEnumerable<T> servers)
        {
            return Shuffle(servers.ToList());
        }
        /// <summary>
        /// Shuffles the list in place and returns the same instance (Fisher–Yates). Each pass picks
        /// k in [0, n] and swaps it into slot n. With 3 items, n=2 picks k from 0..2, then n=1
        /// picks k from 0..1, and the loop stops at n=1. Empty and single-item lists come back
        /// unchanged.
        /// </summary>
        private static IList<T> Shuffle<T>(IList<T> list)
        {
            var rng = new Random();
            var n = list.Count;
            while (n > 1)
            {
                n--;
                var k = rng.Next(n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
            return list;
        }

        #endregion


        #region GetLicenseServersFromMongo

        /// <summary>
        /// Returns the servers whose LastKnownRunningUTC is within the past 24 hours. If none
        /// qualify, it returns every record, so callers still have addresses to try. logDebug only
        /// controls the three debug log lines.
        /// </summary>
        public static IEnumerable<LicenseServerContactAddress> GetLicenseServersFromMongo(IProuDatabaseManager db, ILogManager logManager, bool logDebug = true)
        {
            if (logDebug) logManager.Debug($"GetLicenseServersFromMongo db.State: {db.State}");
            var allLicenseServer = db.GetAll<LicenseServerContactAddress>();
            if (logDebug) logManager.Debug("GetLicenseServersFromMongo found license servers: " + string.Join("|", allLicenseServer.Select(lic => lic.ServerAddress).ToList()));
            // The cutoff is computed once here. The filtered result is a deferred LINQ query, so
            // it is re-evaluated each time a caller enumerates it, always against this same
            // cutoff.
            var oneDayAgoUTC = DateTime.UtcNow.AddDays(-1);
            var runningServers = allLicenseServer.Where(a => a.LastKnownRunningUTC >= oneDayAgoUTC);
            // Any() runs the filter once to choose between the running subset and the full list.
            var ret = runningServers.Any() ? runningServers : allLicenseServer;
            if (logDebug)
                logManager.Debug("GetLicenseServersFromMongo returning license servers: " + string.Join("|", ret.Select(x => x.ServerAddress)));
            return ret;
        }
        #endregion


        #region SetMongoConnStrForAllLicenseServers

        /// <summary>
        /// JSON body sent to api/setconnectionstring; ConnStr carries the new connection string
        /// unmasked.
        /// </summary>
        public class SetConnStrRequest
        {
            public string ConnStr { get; set; }
        }

        /// <summary>
        /// Reply from api/setconnectionstring; ErrorMsg is only logged when Success is false.
        /// </summary>
        public class SetConnStrResponse
        {
            public bool Success { get; set; }
            public string ErrorMsg { get; set; }
        }

        /// <summary>
        /// Pushes a new connection string to each server in licenseServers, or to the servers from
        /// GetLicenseServersFromMongo when none are given. The request authenticates with
        /// credentials parsed from the current settings, not from newMongoConnStr. A server that
        /// keeps failing is logged and skipped, and the loop moves on to the next one. context is
        /// only echoed in the logs to identify the caller.
        /// </summary>
        public static void SetMongoConnStrForAllLicenseServers(
            ILogManager logManager,
            IDatabaseProuSettings databaseProuSetting,
            IProuDatabaseManager prouDatabaseManager,
            string newMongoConnStr,
            string context = "",
            IEnumerable<LicenseServerContactAddress> licenseServers = null
            )
        {
            logManager.Debug("SetMongoConnStrForAllLicenseServers conn string: " +
                             newMongoConnStr.MaskUri("<masked_pwd>") + " ");

            GetAuthUserAndPassword(databaseProuSetting, out var authUser, out var authKey);
            if (licenseServers == null)
            {
                licenseServers = GetLicenseServersFromMongo(prouDatabaseManager, logManager);
            }

            // Builds one framed log block listing the masked string and every target
            // "address:port", so the whole batch shows up together in the log.
            var message = $"@@@ SetMongoConnStrForAllLicenseServers ({context}) = '{newMongoConnStr.MaskUrlUsernamePassword("********")}'";
            message += "\r\n" + licenseServers.Select(s => s.ServerAddress + ":" + s.Port.ToString()).JoinToString("\r\n");
            message = $"\r\n-----------------------------------------------\r\n{message}\r\n-----------------------------------------------";
            logManager.Info(message);

            logManager.Info($"@@@ SetMongoConnStrForAllLicenseServers called from context '{context}'");
            logManager.Info($"@@@ Setting new LicSrv Conn Str to '{newMongoConnStr.MaskUrlUsernamePassword("********")}'");

            foreach (var licenseServer in licenseServers)
            {
                logManager.Debug($"Setting Conn str for {licenseServer.ServerAddress}:{licenseServer.Port}");
                // retries counts failed attempts, whether the reply was unsuccessful or the call
                // threw. The loop ends on success or when retries reaches 3, so each server gets
                // at most three attempts with no pause between them. For example, three failures
                // leave retries at 3 and retry true, which triggers the warning after the loop.
                var retries = 0;
                bool retry;
                do
                {
                    try
                    {
                        string url = $"https://{licenseServer.ServerAddress}:{licenseServer.Port}/";
                        // 15000 ms timeout, compared with 1500 ms in TryOnLicenseServers.
                        var w = new WebClientWrapper(url, authUser, authKey, timeout: 15000);
                        var request = new SetConnStrRequest { ConnStr = newMongoConnStr };
                        var response = w.TransactJsonSync<SetConnStrRequest, SetConnStrResponse>("api/setconnectionstring", request);
                        if (response.Success)
                        {
                            logManager.Info($"Successfully set conn str for {licenseServer.ServerAddress}:{licenseServer.Port}");
                            retry = false;
                        }
                        else
                        {
                            logManager.Info($"Failed to set conn str for {licenseServer.ServerAddress}:{licenseServer.Port}: {response.ErrorMsg}");
                            retry = true;
                            retries++;
                        }
                    }
                    catch (Exception ex)
                    {
                        logManager.Error($"Caught error trying to set conn str for {licenseServer.ServerAddress}:{licenseServer.Port}: {ex.Message}");
                        retry = true;
                        retries++;
                    }
                } while (retry && retries < 3);
                // retry is still true only when all three attempts failed.
                if (retry)
                    logManager.Warn($"Unable to set conn str for {licenseServer.ServerAddress}:{licenseServer.Port}");
            }
        }

        /// <summary>
        /// Same request as the loop above, but for one explicit address and port, with a single
        /// attempt and no retry. Success and failure are only logged; the caller receives no
        /// result.
        /// </summary>
        public static void SetMongoConnStrForLicenseServer(
        ILogManager logManager,
        IDatabaseProuSettings databaseProuSetting,
        string serverAddress, int port,
        string newMongoConnStr,
        string context = ""
        )
        {
            logManager.Debug("SetMongoConnStrForLicenseServer conn string: " + newMongoConnStr.MaskUri("<masked_pwd>"));
            GetAuthUserAndPassword(databaseProuSetting, out var authUser, out var authKey);
            logManager.Info($"@@@ SetMongoConnStrForLicenseServer called from context '{context}'");
            logManager.Info($"@@@ Setting LicSrv Conn Str to '{newMongoConnStr.MaskUrlUsernamePassword("********")}' for: {serverAddress}");

            logManager.Debug($"Setting Conn str for {serverAddress}:{port}");
            try
            {
                var w = new WebClientWrapper($"https://{serverAddress}:{port}/", authUser, authKey, timeout: 15000);
                var request = new SetConnStrRequest { ConnStr = newMongoConnStr };
                var response = w.TransactJsonSync<SetConnStrRequest, SetConnStrResponse>("api/setconnectionstring", request);
                if (response.Success)
                {
                    logManager.Info($"Successfully set conn str for {serverAddress}:{port}");
                }
                else
                {
                    logManager.Info($"Failed to set conn str for {serverAddress}:{port}: {response.ErrorMsg}");
                }
            }
            catch (Exception ex)
            {
                logManager.Error($"Caught error trying to set conn str for {serverAddress}:{port}: {ex.Message}");
            }
        }
        #endregion


        #region RemoveLicenseServerFromMongo
        /// <summary>
        /// Deletes the given records with one BulkDelete call. logDebug only controls the opening
        /// Info line, and any exception from the delete is logged instead of thrown.
        /// </summary>
        public static void RemoveLicenseServerFromMongo(ILogManager logManager, IProuDatabaseManager db, IEnumerable<LicenseServerContactAddress> servers, bool logDebug = true)
        {
            if (logDebug) logManager.Info($"RemoveLicenseServerFromMongo: {db.State}, addresses:{String.Join(",", servers.Select(x => x.ServerAddress))}");
            try
            {
                db.BulkDelete(servers);
            }
            catch (Exception ex)
            {
                logManager.Error(ex, "Rem Lic Server");
            }
        }
        #endregion


        #region UpdateLicenseServerFromMongo

        /// <summary>
        /// Hands the given records to the database's bulk update. logDebug only controls the
        /// opening Debug line, and any exception raised by the call is logged.
        /// </summary>
        public static void UpdateLicenseServerFromMongo(IProuDatabaseManager db, ILogManager logManager, IEnumerable<LicenseServerContactAddress> servers, bool logDebug = true)
        {
            if (logDebug) logManager.Debug($"UpdateLicenseServerFromMongo: {db.State}, servers:{String.Join(",", servers.Select(x => x.ServerAddress))}");
            try
            {
                db.BulkUpdateAsync(servers);
            }
            catch (Exception ex)
            {
                logManager.Error(ex, "Up Lic Server");
            }
        }
        #endregion


        #region GetCertificateForLicenseServer

        /// <summary>
        /// Reply from api/getlicensingcertificate: the certificate as raw bytes plus its password,
        /// with ErrorMsg filled when Success is false.
        /// </summary>
        public class GetLicensingCertificateResponse
        {
            public bool Success { get; set; }
            public string ErrorMsg { get; set; }
            public byte[] Certificate { get; set; }
            public string Password { get; set; }
        }

        /// <summary>
        /// Returns the first successful response, or null when licenseServer is null or every
        /// attempt fails. Credentials are parsed before the null check. The loop subtracts one from
        /// retries after each attempt and pauses 5 seconds after any attempt made while retries is
        /// above zero. With retries 0 or 1 there is one attempt; with retries 3 there are three
        /// attempts and three pauses.
        /// </summary>
        public static GetLicensingCertificateResponse GetCertificateForLicenseServer(
        ILogManager logManager,
        IDatabaseProuSettings databaseProuSetting,
        LicenseServerContactAddress licenseServer,
        int retries = 0
        )
        {
            GetAuthUserAndPassword(databaseProuSetting, out var authUser, out var authKey);

            if (licenseServer == null)
            {
                logManager.Error($"Error during GetCertificateOfLicenseServer, licenseServer parameter is null");
                return null;
            }

            logManager.Info("GetCertificateOfLicenseServer call started");
            do
            {
                try
                {
                    var w = new WebClientWrapper($"https://{licenseServer.ServerAddress}:{licenseServer.Port}/", authUser, authKey, timeout: 5000);
                    logManager.Info($"GetCertificateForLicenseServer webClient url: https://{licenseServer.ServerAddress}:{licenseServer.Port}/api/getlicensingcertificate");
                    // Uses a GET-style object fetch with no request body, unlike the JSON
                    // transactions used for setting values.
                    var response = w.GetObjectSync<GetLicensingCertificateResponse>("api/getlicensingcertificate");
                    if (response.Success)
                    {
                        logManager.Info($"Successful getlicensingcertificate call for {licenseServer.ServerAddress}:{licenseServer.Port}");
                        return response;
                    }
                    else
                    {
                        logManager.Warn($"Failed getlicensingcertificate call for {licenseServer.ServerAddress}:{licenseServer.Port}: {response.ErrorMsg}");
                    }
                }
                catch (Exception ex)
                {
                    logManager.Error($"Caught error trying to getlicensingcertificate at {licenseServer.ServerAddress}:{licenseServer.Port}: Ex type: {ex.GetType()}: {ex.Message}");
                }
                if (retries > 0)
                    System.Threading.Thread.Sleep(5000);
                retries--;
            } while (retries > 0);

            return null;
        }
        #endregion


        #region SetSslCertificateForLicenseServer

        /// <summary>
        /// JSON body for api/setsslcertificate; Certificate holds the certificate bytes, and
        /// Password goes with them.
        /// </summary>
        public class SetSslCertificateRequest
        {
            public byte[] Certificate { get; set; }
            public string Password { get; set; }
        }

        public class SetSslCertificateResponse
        {
            public bool Success { get; set; }
            public string ErrorMsg { get; set; }
        }
        /// <summary>
        /// JSON body for api/addsslcertificates; it carries several certificates in one call plus
        /// the clustering flag.
        /// </summary>
        public class AddSslCertificatesRequest
        {
            public byte[][] Certificates { get; set; }
            public bool IsClusteringApplied { get; set; }
        }
        /// <summary>
        /// Loads the server list from the database and passes it to the overload below, which does
        /// the actual send. The inner overload catches its own errors, so the catch here handles
        /// failures in reading the list. GetConnectionStringElements runs outside the try, and the
        /// overload below calls it again.
        /// </summary>
        public static void SetSslCertificateForLicenseServer(
        ILogManager logManager,
        IDatabaseProuSettings databaseProuSetting,
        IProuDatabaseManager prouDatabaseManager,
        byte[] importedHash,
        string password,
        string context = null
        )
        {
            GetConnectionStringElements(databaseProuSetting, out string authUser, out string authKey, out string mongoServer, logManager);
            logManager.Info("GetConnectionStringElements " + mongoServer);

            try
            {
                var licenseServerContactAddress = GetLicenseServersFromMongo(prouDatabaseManager, logManager);
                SetSslCertificateForLicenseServer(
                        logManager,
                        databaseProuSetting,
                        licenseServerContactAddress,
                        importedHash,
                        password,
                        context
                );
            }
            catch (Exception ex)
            {
                var connStrLN = string.IsNullOrEmpty(context) ? "" : context + ": ";
                // Masks the connection string and falls back to "(null)" so the error line can
                // still be written when the settings or string are missing.
                var maskedConnStr = databaseProuSetting?.ConnectionString?.MaskUri("<masked_pwd>") ?? "(null)";

                logManager.Error($"Caught error trying to set Certificate for license server. {connStrLN} DatabaseLocation={databaseProuSetting?.DatabaseLocation}, ConnectionString={maskedConnStr}. {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the certificate only to the record matching this machine's GUID and FQDN; the
        /// other addresses are only logged. Authentication uses the user and password from
        /// GetConnectionStringElements. If no record matches, an error is logged and nothing is
        /// sent. A failed reply and a thrown exception are both logged, and nothing is returned to
        /// the caller.
        /// </summary>
        public static void SetSslCertificateForLicenseServer(
        ILogManager logManager,
        IDatabaseProuSettings databaseProuSetting,
        IEnumerable<LicenseServerContactAddress> licenseServerContactAddress,
        byte[] importedHash,
        string password,
        string context = null
        )
        {
            GetConnectionStringElements(databaseProuSetting, out string authUser, out string authKey, out string mongoServer, logManager);
            logManager.Info("GetConnectionStringElements " + mongoServer);

            try
            {
                foreach (var address in licenseServerContactAddress)
                {
                    logManager.Info("SetSslCertificateForLicenseServer " + address.ServerAddress + "=" + mongoServer);
                }
                var thisFqdn = EnvironmentUtility.Fqdn.ToLower();
                var thisMachineGuid = EnvironmentUtility.MachineGuid;

                // Same local-server match as in TryOnLicenseServers, most recent record first.
                var licenseServer = licenseServerContactAddress.Where(s => s.MachineGuid == thisMachineGuid && s.ServerAddress.ToLower() == thisFqdn)
                    .OrderByDescending(s => s.LastKnownRunningUTC).FirstOrDefault();

                if (licenseServer == null)
                {
                    logManager.Error("Failed to set Certificate for License server; address not found.");
                    return;
                }

                var resource = new StringBuilder("https://").Append(licenseServer.ServerAddress).Append(":").Append(licenseServer.Port).Append("/").ToString();
                var webClient = new WebClientWrapper(resource, authUser, authKey, timeout: 5000);
                logManager.Info("WebClientWrapper " + resource);
                var request = new SetSslCertificateRequest { Certificate = importedHash, Password = password };

                var response = webClient.TransactJsonSync<SetSslCertificateRequest, SetSslCertificateResponse>("api/setsslcertificate", request);

                if (response.Success)
                {
                    logManager.Info($"Successfully set Certificate for {licenseServer.ServerAddress}:{licenseServer.Port}: {response.ErrorMsg}");
                }
                else
                {
                    logManager.Error($"Failed to set Certificate for {licenseServer.ServerAddress}:{licenseServer.Port}: {response.ErrorMsg}");
                }
            }
            catch (Exception ex)
            {
                var connStrLN = string.IsNullOrEmpty(context) ? "" : context + ": ";
                var maskedConnStr = databaseProuSetting?.ConnectionString?.MaskUri("<masked_pwd>") ?? "(null)";

                logManager.Error($"Caught error trying to set Certificate for license server. {connStrLN}DatabaseLocation={databaseProuSetting?.DatabaseLocation}, ConnectionString={maskedConnStr}. {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a batch of certificates to one given server and only logs the result. The
        /// clustering flag is forwarded in the request unchanged. Credentials come from
        /// GetConnectionStringElements, like the single-certificate setter.
        /// </summary>
        public static void AddSslCertificatesForLicenseServer(
        ILogManager logManager,
        IDatabaseProuSettings databaseProuSetting,
        LicenseServerContactAddress licenseServer,
        byte[][] importedHashes,
        bool isClusteringApplied = false
        )
        {
            logManager.Info("Begin AddSslCertificateForLicenseServer");
            SetSslCertificateResponse response = null;
            GetConnectionStringElements(databaseProuSetting, out string authUser, out string authKey, out string mongoServer, logManager);
            string resource = $"{licenseServer.ServerAddress}:{licenseServer.Port}";
            try
            {
                resource = "https://" + resource + "/";
                logManager.Info("WebClientWrapper " + resource + "api/addsslcertificates");
                var webClient = new WebClientWrapper(resource, authUser, authKey, timeout: 5000);
                var request = new AddSslCertificatesRequest { Certificates = importedHashes, IsClusteringApplied = isClusteringApplied };

                // Blocking on .Result makes the asynchronous call synchronous. A fault surfaces as
                // an AggregateException, which the catch below logs.
                response = webClient.TransactJsonAsync<AddSslCertificatesRequest, SetSslCertificateResponse>("api/addsslcertificates", request).Result;

            }
            catch (Exception ex)
            {
                // Setting response to null routes a thrown call through the same failure branch as
                // an unsuccessful reply.
                response = null;
                logManager.Error("Caught error trying to add Ssl Certificate for license server: " + ex.Message);
            }
            if (response != null && response.Success)
            {
                logManager.Info($"Successfully added Ssl Certificate for {licenseServer.ServerAddress}:{licenseServer.Port}: {response.ErrorMsg}");
            }
            else
            {
                // response may be null here, so ErrorMsg is read with a null-conditional and logs
                // as empty.
                logManager.Error($"Failed to add Ssl Certificate for {licenseServer.ServerAddress}:{licenseServer.Port}: {response?.ErrorMsg}");
            }

        }

        #endregion


        #region GetLicenseInfoResponseItem

        /// <summary>
        /// Holds license details: contact data, limits such as MaxUsers and UsedLicenses, type
        /// flags, and the raw and signed license text. ValidUntil and Expires are kept as strings,
        /// not parsed dates.
        /// </summary>
        public class GetLicenseInfoResponseItem
        {
            public String Organization { get; set; }
            public String ContactName { get; set; }
            public String ContactEmail { get; set; }
            public String ContactNumber { get; set; }
            public String ValidUntil { get; set; }
            public String LicenseType { get; set; }
            public Int32 MaxUsers { get; set; }
            public Int32 UsedLicenses { get; set; }
            public LicenseProductType ProductType { get; set; }
            public Boolean Evaluation { get; set; }
            public Boolean IsMachine { get; set; }
            public Boolean IsConcurrent { get; set; }
            public Boolean IsTrial { get; set; }
            public Boolean IsTrialExpired { get; set; }
            public String ActivationCode { get; set; }
            public String Expires { get; set; }
            public String Signature { get; set; }
            public String RawLicense { get; set; }
            public LicenseModeType Mode { get; set; }
        }

        #endregion

    }
}
