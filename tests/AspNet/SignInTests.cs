/*
 * Starts the web host in-process and checks that the seeded admin can sign in over HTTPS. The
 * host's kernel services are brought up in the order its start needs: settings refresh, database
 * start, upgrade scripts, licence, then certificate. ProuHost then runs on a free loopback port.
 * The test signs in, keeps the _ncfa cookie, and checks that the current-user route refuses a call
 * without it and answers one that carries it. The finally block stops the host and then the
 * database.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Ninject;
using ProfileUnity.AspNet;
using ProfileUnity.Host.Service.Initialize;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Tests.Host;

namespace ProfileUnity.Tests.AspNet
{
    /// <summary>
    /// The web API as ProuHost runs it (Kestrel, HTTPS on a free port), on the host's kernel over a MongoDB stand-in of
    /// its own, after the database, licence and certificate steps of the host's start.
    /// </summary>
    public class SignInTests
    {
        [Fact]
        public async Task SeededAdminSignsInWithTheCookieTokenAndAnAnonymousCallIsRefused()
        {
            using var host = new HostUnderTest();
            var database = host.Kernel.Get<IProuDatabaseManager>();
            host.Kernel.Get<IHostProuSettings>().Refresh(false);
            database.Start();
            UpgradeScripts.Process(host.Kernel.Get<ILogManager>(), database, host.Kernel.Get<IHostProuSettings>());
            host.Kernel.Get<ILicenseManager>().Start();
            host.Kernel.Get<ICertificateManager>().EnsureCertificateInstalled(false);
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // ProuHost can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ProuHost.Run([], (uint)port, false);

            try
            {
                // Cookies are off so the client never sends Set-Cookie values back by itself. The
                // anonymous call therefore carries no token, and the signed-in call adds the
                // cookie by hand. The callback accepts whatever certificate the host serves.
                using var client = new HttpClient(new HttpClientHandler { UseCookies = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
                {
                    BaseAddress = new Uri($"https://127.0.0.1:{port}/")
                };

                // The seeded admin has no password yet: signed in, and asked to set one.
                using var signIn = await client.PostAsync("authenticate", new StringContent(@"{""username"":""admin"",""password"":""""}"));
                Assert.Equal("Alert", (string)JObject.Parse(await signIn.Content.ReadAsStringAsync())["Type"]);
                // Keeps only the part before the first ';'; for example "_ncfa=abc; path=/"
                // becomes "_ncfa=abc". Single throws if there is no _ncfa cookie or more than one.
                var cookie = signIn.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("_ncfa=")).Split(';')[0];

                using var anonymous = await client.GetAsync("api/server/user/current");
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

                using var signedIn = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "api/server/user/current") { Headers = { { "Cookie", cookie } } });
                var current = JObject.Parse(await signedIn.Content.ReadAsStringAsync());
                Assert.Equal("Success", (string)current["Type"]);
                Assert.Equal("admin", (string)current["Tag"]["Name"]);
            }
            finally
            {
                // Shuts down in reverse order of start: the host first, then the database it ran
                // on.
                ProuHost.Stop(true);
                database.Stop();
            }
        }
    }
}
