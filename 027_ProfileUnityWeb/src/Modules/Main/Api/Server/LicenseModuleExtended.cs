/*
 * Handles an admin request to add a license, returning a success or error message object whose Tag
 * carries the applied license. The submitted code is parsed and, if it carries an activation code,
 * checked against this machine's code. It is then offered to the license servers through a
 * callback. If that helper reports false, the license is added locally through the license manager
 * instead. A static lock serializes the whole sequence, and failures inside it become an error
 * message rather than an exception.
 */
using System;
using System.Collections.Generic;
using CalreZo.ProfileUnity.PowerShellEngine;
using GARRETEC.Public.HtmlHelper;
using ProfileUnity.Extensions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Localization.Properties;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Newtonsoft.Json;
using ProfileUnity.Cloud;
using ProfileUnity.Public;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Diagnostics;
using ProfileUnity.Public.Interfaces.DTO;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Core.Telemetry;
using ProfileUnity.Web.Middleware;
using Proxies = ProfileUnity.Web.Server.Proxies;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    /// <summary>
    /// Nancy module for handling License api.
    /// </summary>
    /// <seealso cref="AuthenticatedApiModule" />
    public partial class LicenseModule : AuthenticatedApiModule
    {
        #region Def

        public class DeleteUserRequest
        {
            #region Props

            public List<string> MongoRecordIds { get; set; }

            #endregion

            #region Cnstr

            public DeleteUserRequest()
            {

            }

            #endregion
        }

        private class GetLicensedUsersRequest
        {
            #region Props

            public QueryFilter QueryFilter { get; set; }
            public string SearchCriteriaJson { get; set; }

            #endregion

            #region Cnstr

            public GetLicensedUsersRequest()
            {

            }

            #endregion
        }

        private class GetLicensedUsersResponse<T>
        {
            #region Props

            public List<T> LicensedUsers { get; set; }
            public string ErrorMsg { get; set; }
            public long Count { get; set; }

            #endregion

            #region Cnstr

            public GetLicensedUsersResponse()
            {

            }

            #endregion
        }

        /// <summary>
        /// Reply shape read from a license server's api/addlicense call: a non-blank ErrorMsg means
        /// the server rejected the license, otherwise a non-null License means it was applied.
        /// </summary>
        public class AddLicenseResponse
        {
            #region Props

            public License License { get; set; }
            public string ErrorMsg { get; set; }

            #endregion

            #region Cnstr

            public AddLicenseResponse()
            {

            }

            #endregion
        }

        #endregion

        #region Fields

        /// <summary>
        /// Static, so one lock is shared by every instance of this module and concurrent add
        /// requests in this process run one at a time.
        /// </summary>
        private static object _locker = new object();

        #endregion

        #region POST, DELETE

        /// <summary>
        /// Posts the add.
        /// </summary>
        /// <returns></returns>
        private object PostAdd()
        {
            LogManager.Debug($"{nameof(LicenseModule)}.{nameof(PostAdd)}() aquiring license add/read lock...");
            // Starts as the success message and is replaced only on error paths, so a run that
            // reaches the end without a rejection or exception returns success.
            var wm = CreateSuccessMessage(Res.WmLicenseHasBeenAdded);

            lock (_locker)
            {
                LogManager.Debug($"{nameof(LicenseModule)}.{nameof(PostAdd)}() license add/read lock aquired");

                // These checks sit before the try, so a failure here is not turned into an error
                // message; it leaves the method and the lock is released.
                this.RequiresClaims(new[] { "admin" });
                ThrowErrorIfNotAuthorized();

                var licenseProxy = this.Bind<Proxies.LicensingProxy>();

                try
                {
                    // Parsing failures throw and are caught below, becoming the returned error
                    // message.
                    var newLicense = _licenseManager.ConvertLicenseCode(licenseProxy.License);

                    // Compare against this computer's activation code
                    if (newLicense.ActivationCode != null)
                    {
                        string computerCode = _licenseManager.GetActivationCode();
                        LogManager.Debug($"{nameof(LicenseModule)}.{nameof(PostAdd)}() Comparing activation codes, License: {newLicense.ActivationCode} to Computer {computerCode}");

                        // A license without an activation code skips this check; a mismatch throws
                        // LicenseException, which the catch below turns into an error message.
                        if (newLicense.ActivationCode != computerCode)
                            throw new LicenseException("Invalid activation code.");
                    }

                    // Each callback returns true when the server gave a definite answer (rejection
                    // or applied license) and false when it returned neither; the helper's boolean
                    // result is used below, where false sends the license down the local path.
                    bool queuingProcess = LicenseServerHelpers.TryOnLicenseServers(ProuDatabaseManager, _databaseProuSettings, LogManager, webClient =>
                    {
                        var proxy = new Proxies.LicensingProxy()
                        {
                            License = licenseProxy.License
                        };

                        LogManager.Debug($"{nameof(LicenseModule)}.{nameof(PostAdd)}() Submitting license to license server, proxy.License : {proxy.License}");
                        var response = webClient.TransactJsonSync<Proxies.LicensingProxy, AddLicenseResponse>("api/addlicense", proxy, "POST");

                        if (!String.IsNullOrWhiteSpace(response.ErrorMsg))
                        {
                            // Returning true after a rejection keeps the local fallback from
                            // running, so the server's error message is what the caller sees.
                            wm = CreateErrorMessage(response.ErrorMsg);
                            LogManager.Debug($"{nameof(LicenseModule)}.{nameof(PostAdd)}() License server failed to apply license ({response.ErrorMsg})");
                            return true;
                        }
                        else if (response.License != null)
                        {
                            var bq = new BackgroundQueue();
                            //RefreshLicense message
                            var refreshTask = bq.QueueTask(() => _rabbitMqManager.PublishLicenseRefresh(response.License.RawLicense, true, false));

                            // Waits at most 1000 ms for the refresh publish; the result is only
                            // logged, so a slow publish does not fail the request.
                            var taskCompleted = refreshTask.Wait(1000);
                            // The license the server returned, not the locally parsed one, is
                            // handed back to the caller.
                            wm.Tag = response.License;
                            LogManager.Debug($"{nameof(LicenseModule)}.{nameof(PostAdd)}() License server successfully applied license (taskCompleted:{taskCompleted})");
                            PrintLicense(response.License);
                            return true;
                        }
                        else
                        {
                            LogManager.Debug($"{nameof(LicenseModule)}.{nameof(PostAdd)}() License server failed to apply license");
                            return false;
                        }
                    });

                    if (!queuingProcess)
                    {
                        LogManager.Debug($"{nameof(LicenseModule)}.{nameof(PostAdd)}() Submitting license using legacy process");
                        // The second argument is passed as false here, the same value the call at
                        // 175 passes as its final argument.
                        var importedLicense = _licenseManager.Add(licenseProxy.License, false);
                        wm.Tag = importedLicense;
                        PrintLicense(importedLicense);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from parsing, the activation check, the server calls or the
                    // local add is reported to the caller as an error message instead of
                    // propagating.
                    wm = CreateErrorMessage(ex);
                }
            }

            // Logged after the lock block, so the lock is already released here whether the try
            // succeeded or not.
            LogManager.Debug($"{nameof(LicenseModule)}.{nameof(PostAdd)}() license add/read lock released");

            return wm;
        }

        #endregion
    }
}
