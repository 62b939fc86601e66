/*
 * Serves an authenticated web console's GET routes. Page routes render named views with the shared
 * render settings, and the image route returns cached image bytes by checksum. The download route
 * maps a query key to a fixed file in the executable's directory. Every handler runs inside
 * RerouteOrRun from the base class, and download failures are logged and answered with null.
 */
using GARRETEC.Authentication;
using Nancy;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ProfileUnity.Web.Modules.Main
{
    public class ConsoleModule : AuthenticatedModule
    {
        IImageCacheFactory _imageCacheFactory;
        /// <summary>
        /// The "file" query value is only looked up as a key here, so a request can pick one of
        /// these four files but never supply its own path.
        /// </summary>
        IDictionary<string, string> _downloads = new Dictionary<string, string>
        {
            { "clienttools", Path.Combine(EnvironmentUtility.ExecutableDirectory, "client-tools.zip") },
            { "csmonitor", Path.Combine(EnvironmentUtility.ExecutableDirectory, "CSmonitor.exe") },
            { "fapconsole", Path.Combine(EnvironmentUtility.ExecutableDirectory, "fpcsetup.exe") },
            { "licenseserver", Path.Combine(EnvironmentUtility.ExecutableDirectory, "ProfileUnity_LicenseServer_Setup.exe") },
        };

        /// <summary>
        /// Console module
        /// </summary>
        public ConsoleModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IRoleManager roleManager, IImageCacheFactory imageCacheFactory, IProuMongoDbHelpers prouMongoDbHelpers, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "")
        {
            _imageCacheFactory = imageCacheFactory;

            Get["logging"] = o => RerouteOrRun(() => View["logging", GetRenderSettings()]);

            // The {view} segment becomes part of the view name, so a request to forms/users
            // renders the view "forms/users".
            Get["forms/{view}"] = o => RerouteOrRun(() => View[string.Format("forms/{0}", o.view), GetRenderSettings()]);
            Get["help/{view}"] = o => RerouteOrRun(() => View[string.Format("help/{0}", o.view), GetRenderSettings()]);
            Get["view/{view}"] = o => RerouteOrRun(() => View[string.Format("view/{0}", o.view), GetRenderSettings()]);
            Get["image/{sha1sum}"] = o => RerouteOrRun(() => GetImage(o));
            Get["download"] = o => RerouteOrRun(() => GetDownload());
        }

        private object GetDownload()
        {
            try
            {
                // For example, download?file=csmonitor resolves to CSmonitor.exe beside the
                // executable.
                string id = (string)Request.Query.file;

                string result = null;
                if (_downloads.ContainsKey(id))
                    result = _downloads[id];

                // FileShare.Read lets other readers open the same file while it is streamed, and
                // AsDownload names the attachment after the file itself.
                if (result.IsNotEmpty() && File.Exists(result))
                    return Response.AsStream(new FileStream(result, FileMode.Open, FileAccess.Read, FileShare.Read)).AsDownload(Path.GetFileName(result));

                // Thrown so that an unknown key and a missing file both reach the same catch and
                // are logged the same way.
                throw new FileNotFoundException(Res.WmCouldNotLocationFile.F(id));
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get downld");
            }
            // Reached only after an exception has been logged.
            return null;
        }


        private object GetImage(dynamic o)
        {
            string sha1sum = o.sha1sum;
            byte[] bytes = _imageCacheFactory.GetCachedImage(sha1sum);

            // Cached bytes are always labelled image/png, whatever format they hold.
            if (bytes != null)
                return Response.AsStream(new MemoryStream(bytes)).WithContentType("image/png");

            // When the cache has no entry for the checksum, an embedded default user image is
            // returned instead.
            return Response.AsStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("ProfileUnity.Web.Http.Html.images.user256.png"));
        }
    }
}
