using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nancy;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Db;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Public.Extensions;
using System.Security.Principal;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Reflection;
using System.Net;
using System.Web;
using Nancy.Responses.Negotiation;
using ComponentSpace.SAML2.Utility;
using ProfileUnity.Public.Utility;
using ProfileUnity.Localization;
using System.Configuration;
using ICredentials = ProfileUnity.Public.Interfaces.Security.Credentials.ICredentials;

// ReSharper disable ArrangeThisQualifier

namespace ProfileUnity.Web.Modules.Main
{
    /// <summary>
    /// Module that contains helper methods for working with the main UI page markup.
    /// </summary>
    public abstract class MainModule : NancyModule
    {
        private static Mutex ClusterLogMux = new Mutex();

        #pragma warning disable 1591
        protected class ProuSaml : IDisposable
        {
 
            private Request _request;
            private IResponseFormatter _response;

            public SAMLHttpContext Context => (SAMLHttpContext)SAML.HttpContext;

            public void Dispose()
            {
                _request = null;
                _response = null;
            }

            public ProuSaml Update(Request request, IResponseFormatter response)
            {
                if (_request != null && _response != null)
                    return this;

                
                #pragma warning restore 1591
                _request = request;
                _response = response;

                var requestCookies = new HttpCookieCollection();
                _request.Cookies.Keys.ForEach(k => requestCookies.Add(new HttpCookie(k, _request.Cookies[k])));

                string samlResponse = _request.Form["SamlResponse"];
                SAML.HttpContext = new SAMLHttpContext(!samlResponse.IsEmpty()
                    ? new SAMLHttpRequest(samlResponse, _request.Form["RelayState"], _request.Url,
                        requestCookies)
                    : new SAMLHttpRequest(_request.Url, requestCookies),
                    new SAMLHttpResponse(requestCookies));

                return this;
            }
        }

        #pragma warning disable 1591

        protected MainModule(
            ILogManager logManager, 
            IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager, 
            ISessionManager sessionManager, 
            IProuDatabaseManager prouDatabaseManager, 
            IRoleManager roleManager, 
            ILicenseManager licenseManager,
            IProuMongoDbHelpers prouMongoDbHelpers,
            string modulePath = ""
            ) : base(modulePath)
        {
            

            if (webServiceManager.EnableSsl) this.RequiresHttps();
            LicenseManager = licenseManager;
            LogManager = logManager;
            _webMessageFactory = webMessageFactory;
            RoleManager = roleManager;
            WebServiceManager = webServiceManager;
            SessionManager = sessionManager;
            ProuDatabaseManager = prouDatabaseManager;
            ProuMongoDbHelpers = prouMongoDbHelpers;
        }

        public static Response LogAllAPIs(NancyContext ctx, string logFileName)
        {
            #if true // these API don't need to be logged, they spam too much
            string url = ctx?.Request?.Url?.ToString() ?? "";

            string[] noLogURLs = new[]{ "/authenticated",
                                        "/backup/list",
                                        "/api/cluster/nodes",
                                        "/api/heartbeat/pulse",
                                        "/view/administration",
                                        "/api/ad/domains",
                                        "/api/audit",
                                        "/api/cloud/credential",
                                        "/api/enum",
                                        "/api/flexdisk",
                                        "/api/server/about",
                                        "/api/server/certificate/localmachine/root",
                                        "/api/server/group",
                                        "/api/server/roles",
                                        "/api/server/setting",
                                        "/api/server/setting/ActiveDirectory/DeploymentPath",
                                        "/api/server/setting/ActiveDirectory/Domain",
                                        "/api/server/setting/ActiveDirectory/SearchableDomains",
                                        "/api/server/setting/pathoverrides",
                                        "/api/server/setting/serviceaccount/validate",
                                        "/api/server/setting/variables",
                                        "/api/server/update",
                                        "/api/server/user",
                                        "/api/server/user/current",
                                        "/api/server/user/image",
                                        "/api/server/user/settings",
                                        "/api/template",
                                        "/authenticate",
                                        "/form/authenticate",
                                        "/image/",
                                        "/licenseinfo"};
            if (noLogURLs.Any(x => url.Contains(x)))
                return null;
            #endif

            //log once; a logging failure is skipped (deadlock protection);  Application must not crash or destabilize under any circumstance!
            try
            {
                LogAllAPIsSub(ctx, logFileName);
                return null;       // --EXIT normally
            }
            catch (Exception)
            {
                return null;    //main logger exception? skip this entry so the request can proceed
            }
        }

        public static void LogAllAPIsSub(NancyContext ctx, string logFileName)
        {
            string remoteAddr = ctx?.Request?.UserHostAddress;

            //is this from cluster? print its actual node name (clip logs were wrong, because only home node shows here)
            if (remoteAddr == "10.0.40.155") remoteAddr = "cluster-node1.example";
            if (remoteAddr == "10.0.40.156") remoteAddr = "cluster-node2.example";
            if (remoteAddr == "10.0.40.157") remoteAddr = "cluster-node3.example";

            string url = ctx?.Request?.Url?.ToString() ?? "";

            string str = string.Format("{0:MM-dd HH:mm:ss:fff} {1} ==> {2}: {3,-4} {4}\r\n",
                                       DateTime.Now, remoteAddr, Environment.MachineName, ctx?.Request?.Method, url);
            try
            {
                ClusterLogMux.WaitOne();
                File.AppendAllText(logFileName, str);
            }
            finally
            {
                ClusterLogMux.ReleaseMutex();
            }
        }


        #pragma warning restore 1591


        private string _claim;
        private readonly IWebMessageFactory _webMessageFactory;

        /// <summary>
        /// Gets a value indicating whether the deep setting is set.
        /// </summary>
        protected bool DeepSearch => (bool?)Request.Query.deepSearch ?? false;

        /// <summary>
        /// Gets a value indicating whether the current user has the admin claim.
        /// </summary>
        protected bool IsAdmin
        {
            get
            {
                var isAdmin = Context.CurrentUser?.Claims.FirstOrDefault(c => c.Equals("admin"));
                return isAdmin != null;
            }
        }

        /// <summary>
        /// Get the current user's id from the user's claim.
        /// </summary>
        protected string CurrentUserId
        {
            get
            {
                if (_claim != null)
                    return _claim;

                var claim = Context.CurrentUser.Claims.FirstOrDefault(c => c.StartsWith("id:"));
                if (claim == null)
                    throw new UserAccessDeniedException("User ID does not exist in claim.");

                _claim = claim.Substring(3);
                return _claim;
            }
        }

        /// <summary>
        /// Gets the ProuLicense manager to be used throughout the application.
        /// </summary>
        protected ILicenseManager LicenseManager { get; }

        /// <summary>
        /// Gets the LogManager for the entire web application.
        /// </summary>
        protected ILogManager LogManager { get; }

        /// <summary>
        /// Gets the RoleManager to be used throughout the application.
        /// </summary>
        protected IRoleManager RoleManager { get; }

        /// <summary>
        /// Gets the current page of the request.
        /// </summary>
        protected int Page => Request.Query.page.HasValue ? (int)Request.Query.page : 0;

        /// <summary>
        /// Gets the ProuDatabaseManager to be used throughout the application.
        /// </summary>
        protected IProuDatabaseManager ProuDatabaseManager { get; }

        /// <summary>
        /// Gets the ProuMongoDbHelpers to be used throughout the application.
        /// </summary>
        protected IProuMongoDbHelpers ProuMongoDbHelpers { get; }

        /// <summary>
        /// Gets the number of rows returned per request.
        /// </summary>
        protected int Rows => Request.Query.rows.HasValue ? (int)Request.Query.rows : 0;

        /// <summary>
        /// Gets the filter ID.
        /// </summary>
        protected string FilterId => Request.Query.filterId;

        /// <summary>
        /// Gets the portability ID.
        /// </summary>
        protected string PortabilityId => Request.Query.portabilityId;

        /// <summary>
        /// Gets the package ID.
        /// </summary>
        protected string PackageId => Request.Query.packageId;

        /// <summary>
        /// Helper for working with SAML and authentication
        /// </summary>
        protected ProuSaml Saml
        {
            get
            {
                var ps = _prouSaml ?? (_prouSaml = new ProuSaml());
                return ps.Update(Request, Response);
            }
        }

        private ProuSaml _prouSaml;

        /// <summary>
        /// Gets the search term.
        /// </summary>
        protected string SearchTerm => Request.Query.searchTerm;

        /// <summary>
        /// Get the current user's session ID from the user's claim.
        /// </summary>
        protected string SessionId => Context.CurrentUser?.Claims.FirstOrDefault(c => c.StartsWith("sessionId:"))?.Substring(10);

        /// <summary>
        /// Gets the session manager to be used throughout the application.
        /// </summary>
        protected ISessionManager SessionManager { get; }

        /// <summary>
        /// Gets the sort by string specified by jQgrid
        /// </summary>
        protected string SortBy => (string)Request.Query.sidx ?? "";

        /// <summary>
        /// Gets the sort order which is either asc/desc.
        /// </summary>
        protected string SortOrder => (string)Request.Query.sord ?? "";

        /// <summary>
        /// Gets the web service manager to be used throughout the application.
        /// </summary>
        protected IWebServiceManager WebServiceManager { get; }

        /// <summary>
        /// Creates a web message of type Alert.
        /// </summary>
        /// <returns></returns>
        protected WebMessage CreateAlertMessage() => _webMessageFactory.CreateAlert() as WebMessage;

        /// <summary>
        /// Creates a web message of type Alert with the specified message and arguments.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        protected WebMessage CreateAlertMessage(string message, params object[] args) => _webMessageFactory.CreateAlert(message.F(args)) as WebMessage;

        /// <summary>
        /// Creates a web message from an exception with type Error.
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        protected WebMessage CreateErrorMessage(Exception exception)
        {
            var msg = exception.GetBaseException();
            LogManager.Error("WebMessage Error: " + msg.Message);
            if (msg is Win32Exception) LogManager.Error("Win32 Exception Code: " + ((Win32Exception)msg).NativeErrorCode);
            return _webMessageFactory.CreateError(exception) as WebMessage;
        }

        /// <summary>
        /// Creates a web message of type Error.
        /// </summary>
        /// <returns></returns>
        protected WebMessage CreateErrorMessage()
        {
            LogManager.Error("WebMessage Error: No detail provided.");
            return _webMessageFactory.CreateError() as WebMessage;
        } //no detail passed

        /// <summary>
        /// Creates a web message of type Error.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected WebMessage CreateErrorMessage(string message, params object[] args)
        {
            LogManager.Error("WebMessage Error: " + message, args);

            return _webMessageFactory.CreateError(message.F(args)) as WebMessage;
        }

        /// <summary>
        /// Creates an information web message.
        /// </summary>
        /// <returns></returns>
        protected WebMessage CreateInfoMessage() => _webMessageFactory.CreateInfo() as WebMessage;

        /// <summary>
        /// Creates an information web message with the specified message and arguments.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected WebMessage CreateInfoMessage(string message, params object[] args) => _webMessageFactory.CreateInfo(message.F(args)) as WebMessage;

        /// <summary>
        /// Creates a web message that a form is invalid with the specified message and arguments.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected WebMessage CreateInvalidFormMessage(string message, params object[] args) => _webMessageFactory.CreateInvalidForm(message.F(args)) as WebMessage;

        /// <summary>
        /// Creates a web message that a form is invalid.
        /// </summary>
        /// <returns></returns>
        protected WebMessage CreateInvalidFormMessage() => _webMessageFactory.CreateInvalidForm() as WebMessage;

        /// <summary>
        /// Creates a success web message.
        /// </summary>
        /// <returns></returns>
        protected WebMessage CreateSuccessMessage() => _webMessageFactory.CreateSuccess() as WebMessage;

        /// <summary>
        /// Creates a success web message.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected WebMessage CreateSuccessMessage(string message, params object[] args) => _webMessageFactory.CreateSuccess(message.F(args)) as WebMessage;

        /// <summary>
        /// Creates a field search list using the type and Nancy's Request dynamic object to create them.
        /// </summary>
        /// <typeparam name="TType"></typeparam>
        /// <returns></returns>
        protected IList<IMongoFieldSearch> FieldSearches<TType>()
        {
            var list = new List<IMongoFieldSearch>();
            if (!(bool)(Request.Query.searchFields ?? false))
                return null;
            foreach (var propertyInfo in typeof(TType).GetProperties())
            {
                var fieldName = propertyInfo.Name;
                if (Request.Query[propertyInfo.Name].HasValue)
                {
                    var value = (string)Request.Query[fieldName];
                    IMongoFieldSearch fieldLogic;
                    if (propertyInfo.PropertyType == typeof(DateTime))
                    {
                        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        // begin,end - milliseconds since 1/1/1970; blank place holders are "minimal" and "maximum" dates
                        var range = value.Split(','); // epoch time milliseconds
                        if (range.Length == 1)
                        {
                            fieldLogic = new DateRangeFieldSearch
                            {
                                FieldName = fieldName,
                                BeginDate = range[0].IsEmpty() ? DateTime.MinValue : epoch.AddMilliseconds(double.Parse(range[0]))
                                // begin date
                            };
                        }
                        else if (range.Length == 2)
                        {
                            fieldLogic = new DateRangeFieldSearch
                            {
                                FieldName = fieldName,
                                BeginDate = range[0].IsEmpty() ? DateTime.MinValue : epoch.AddMilliseconds(double.Parse(range[0])), // begin date
                                EndDate = range[1].IsEmpty() ? DateTime.MaxValue : epoch.AddMilliseconds(double.Parse(range[1])) // end date
                            };
                        }
                        else
                        {
                            // Badly formed query, skip this field.
                            continue;
                        }
                    }
                    else if (propertyInfo.PropertyType.IsEnum)
                    {
                        var type = propertyInfo.PropertyType;
                        IList<int> enumValues = new List<int>();
                        foreach (var val in Enum.GetValues(type))
                        {
                            var flag = (Enum)Convert.ChangeType(val, type);
                            if (flag.GetName().IndexOf(value, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                            enumValues.Add(Convert.ToInt32(flag));
                        }
                        fieldLogic = new EnumFieldSearch
                        {
                            FieldName = fieldName,
                            EnumValues = enumValues
                        };
                    }
                    else
                    {
                        fieldLogic = new RegexFieldSearch
                        {
                            FieldName = fieldName,
                            RegexOptions = "i",
                            RegexPattern = value
                        };
                    }

                    list.Add(fieldLogic);
                }
            }

            return list;
        }

        /// <summary>
        /// Gets the current credentials.
        /// </summary>
        /// <returns></returns>
        protected ICredentials GetCurrentCredentials()
        {
            if (Context.CurrentUser == null)
            {
                LogManager.Debug("** MainModule::GetCurrentCredentials-> Context CurrentUser is null");
                return null;
            }

            var serviceAccount = RoleManager.ServiceAccount;
            if (serviceAccount != null)
            {
                try
                {
                    if (RoleManager.ValidateServiceAccount(null))
                    {
                        LogManager.Debug("** MainModule::GetCurrentCredentials-> ValidateServiceAccount true, " + serviceAccount.Username);
                        return serviceAccount;
                    }
                }
                catch (Exception e)
                {
                    LogManager.Warn("**Service account credentials are invalid; failing back to session credentials**");
                    LogManager.Warn(e);
                }
            }

            
            var sessionId = SessionId;
            var sessionToUse = sessionId.IsEmpty() ? null : SessionManager[sessionId];
            if (sessionToUse == null) LogManager.Debug("** MainModule::GetCurrentCredentials-> Using session creds, session creds are null!");
            return sessionToUse;
            
        }

        /// <summary>
        /// Gets the IP address of the request.
        /// </summary>
        /// <returns></returns>
        protected string GetIp()
        {
            return !IPAddress.TryParse(Request.UserHostAddress, out _)
                ? EnvironmentUtility.IpAddresses.FirstOrDefault() ?? ""
                : Request.UserHostAddress;
        }

        /// <summary>
        /// Gets the render setting for rendering the main HTML content.
        /// </summary>
        /// <returns></returns>
        protected RenderSettings GetRenderSettings()
        {
            var settings = WebServiceManager.Settings.MapTo<RenderSettings>();
            settings.EnableFullStory = System.Environment.GetEnvironmentVariable("PROU_ENABLE_FULLSTORY").ToBool() ?? false;
            Enum.TryParse(WebServiceManager.Settings.AuthenticationMode, true, out AuthenticationModeFlag mode);
            if (mode.HasFlag(AuthenticationModeFlag.Saml))
            {
                settings.Saml = true;
                settings.SamlIdProvider = WebServiceManager.Settings.SamlIdentityProvider.ToString().ToLower();
            }

            if (Context?.CurrentUser == null)
                return settings;

            settings.SecurityPolicyAgreed = SessionManager.TagExists(SessionId, "secure-policy-agreed") || !settings.EnableSecureBannerText;

            settings.RolesEnabled = RoleManager.ServiceAccount != null;

            var header = Request.Headers.AcceptLanguage
                .FirstOrDefault(l => l.Item1.Length == 2)?.Item1 ?? "";

            if(Localization.Supported.Languages.Contains(header.ToLower()))
                settings.Language = header;

            settings.MapFrom(Context.CurrentUser);

            var configPerms = RoleManager.GetConfigurationPermissions(CurrentUserId).LastOrDefault();
            if (configPerms.Key != null)
                settings.Permissions.AddRange(configPerms.Value);

            var licenseInfo = LicenseManager.GetInfo().FirstOrDefault();
            if (licenseInfo == null)
            {
                LogManager.Warn("MainModule::GetRenderSettings -> Call to GetInfo() was null.");
                return settings;
            }

            try
            {
                settings.IsTrial = licenseInfo.IsTrial;
                settings.IsTrialExpired = licenseInfo.IsTrialExpired;
                settings.IsProUOnly = licenseInfo.IsProUOnly;
                settings.IsFlexOnly = licenseInfo.IsFlexOnly;
                settings.IsLegacyLicense = licenseInfo.IsLegacyLicense;
                settings.LegacyLicenseBanner = licenseInfo.LegacyLicenseBanner;
                settings.LicenseExpiringBanner = licenseInfo.LicenseExpiringBanner;
                settings.IsLicenseExpiring = licenseInfo.IsLicenseExpiring;
                settings.IsEphemeralExpired = licenseInfo.IsEphemeralExpired;
            }
            catch (NullReferenceException e)
            {
                LogManager.Error("MainModule::GetRenderSettings -> Call to GetInfo() was null.");
                LogManager.Error(e);
            }

            //Let the UI know if we need to upgrade Mongo to a minimum version
            bool legacyMongoVer = ProuMongoDbHelpers.DatabaseVersion <  new Version(7, 0);
            settings.IsMongoLegacyVersion = legacyMongoVer;
            if (legacyMongoVer)
            {
                var message = "WARNING - End-of-life MongoDB version detected!  Some functionality will be unavailable until MongoDB is upgraded to a recent 7.0.x version!  See this URL for more info: <a href='https://www.renvetor.com/upgrade-mongodb'>https://www.renvetor.com/upgrade-mongodb</a>";
                settings.MongoVersionBanner = message;
            }

            return settings;
        }

        /// <summary>
        /// Will reroute to a specific web message mode page, or will run the action specified.
        /// </summary>
        /// <param name="func"></param>
        /// <returns></returns>
        protected dynamic RerouteOrRun(Func<dynamic> func)
        {
            if (RunningUnderLocalSystem() && WebServiceManager.Settings.GovMode) 
            {   
                LogManager.Info("Redirecting too WebServiceMode to serviceRightsForCac");
                return View["serviceRightsForCac"];
            }
            try
            {
                if (AppConfigUtility.Get<bool>("DisableImpersonation") && RunningUnderLocalSystem())
                {
                    return View["serviceRightsError"];
                }
            }
            catch (SettingsPropertyNotFoundException) { }

            switch (WebServiceManager.WebServiceMode)
            {
                case WebServiceMode.Normal:
                    var result = func();
                    return result is WebMessage ? Response.AsJson((WebMessage)result) : result;

                case WebServiceMode.MaintenanceMode:
                    return View["maintenance"];

                case WebServiceMode.ServiceDown:
                    return View["servicedown"];

                case WebServiceMode.StartingWebServices:
                    return View["webServicesStarting"];
                case WebServiceMode.AmazonNotFound:
                    return View["amazonUnreachable"];
                case WebServiceMode.ServiceRights:
                    return View["serviceRightsForCac"];
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private bool RunningUnderLocalSystem()
        {
            var user = WindowsIdentity.GetCurrent();

            if (user.User.ToString() == "S-1-5-18")
                return true;

            return false;
        }

        /// <summary>
        /// Throws an error if the user is not authorized to access the resource being requested.
        /// </summary>
        protected void ThrowErrorIfNotAuthorized()
        {
            this.RequiresClaims("admin");
        }

        /// <summary>
        /// Wraps the records and count into a jqgrid compatible object.
        /// </summary>
        /// <typeparam name="TType"></typeparam>
        /// <param name="records"></param>
        /// <param name="intPage"></param>
        /// <param name="intRows"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        protected object WrapGridResults<TType>(IList<TType> records, int intPage, int intRows, long count)
        {
            return new DataResults<TType>
            {
                CurrentPage = intPage,
                Rows = records,
                TotalPages = intRows > 0
                    ? (int)Math.Ceiling(((decimal)count / intRows))
                    : 1,
                TotalRecords = count
            };
        }
    }
}
