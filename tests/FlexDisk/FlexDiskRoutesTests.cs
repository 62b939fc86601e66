using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Ninject;
using ProfileUnity.AspNet;
using ProfileUnity.Host.Service.Initialize;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Tests.AspNet;
using ProfileUnity.Tests.Host;
using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.FlexDisk
{
    /// <summary>
    /// 014's FlexDisk routes over the FlexDisk stand-in, started as in SignInTests on a database with a login: the
    /// FlexDisk login is that database login.
    /// </summary>
    public class FlexDiskRoutesTests
    {
        private const string User = "h021admin";
        private const string Password = "h021-Pass1";

        [Fact]
        public void DiskIsPostedListedAndDeletedAndAServerWithAnotherLoginIsRefused()
        {
            using var flexDisk = new FlexDiskStandIn(User, Password);
            using var otherLogin = new FlexDiskStandIn(User, "another-Pass1");

            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SignInTests.TestCertificateManager.Certificate = X509CertificateLoader.LoadPkcs12(
                request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
            var cachedCertificateManager = typeof(ProuHost).GetField("_cachedCertificateManager", BindingFlags.NonPublic | BindingFlags.Static);
            cachedCertificateManager.SetValue(null, DispatchProxy.Create<ICertificateManager, SignInTests.TestCertificateManager>());

            using var host = new HostUnderTest(User, Password);
            var database = host.Kernel.Get<IProuDatabaseManager>();
            host.Kernel.Get<IHostProuSettings>().Refresh(false);
            database.Start();
            UpgradeScripts.Process(host.Kernel.Get<ILogManager>(), database, host.Kernel.Get<IHostProuSettings>());
            host.Kernel.Get<ILicenseManager>().Start();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ProuHost.Run([], (uint)port, false);

            try
            {
                using var client = new HttpClient(new HttpClientHandler { UseCookies = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
                {
                    BaseAddress = new Uri($"https://127.0.0.1:{port}/")
                };
                using var signIn = client.PostAsync("authenticate", new StringContent(@"{""username"":""admin"",""password"":""""}")).GetAwaiter().GetResult();
                var cookie = signIn.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("_ncfa=")).Split(';')[0];
                JToken Send(HttpMethod method, string uri, object body = null)
                {
                    using var message = new HttpRequestMessage(method, uri) { Headers = { { "Cookie", cookie } } };
                    if (body != null) message.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
                    using var response = client.SendAsync(message).GetAwaiter().GetResult();
                    return JToken.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
                string[] DiskPaths() => Send(HttpMethod.Get, "api/disk?rows=50&page=1")["Tag"]["Rows"].Select(d => (string)d["DiskPath"]).ToArray();

                // The server a new database seeds for this machine, pointed at the stand-in.
                var server = Send(HttpMethod.Get, "api/flexdisk?rows=10&page=1")["Tag"]["Rows"].Single();
                Assert.Equal("Success", (string)Send(HttpMethod.Post, "api/flexdisk", new { Id = (string)server["Id"], Name = (string)server["Name"], Address = "localhost", flexDisk.Port })["Type"]);

                var diskPath = $"[ds1] h021/{Guid.NewGuid()}.vmdk";
                var posted = Send(HttpMethod.Post, "api/disk", new { DiskPath = diskPath, Label = "h021", SizeGB = 1 });
                Assert.Equal("Success", (string)posted["Type"]);
                Assert.Contains(diskPath, DiskPaths());

                var id = (string)Send(HttpMethod.Get, "api/disk?rows=50&page=1")["Tag"]["Rows"].Single(d => (string)d["DiskPath"] == diskPath)["Id"];
                Assert.Equal("Success", (string)Send(HttpMethod.Delete, $"api/disk/{id}?type=uia")["Type"]);
                Assert.DoesNotContain(diskPath, DiskPaths());

                Assert.Equal("Success", (string)Send(HttpMethod.Post, "api/flexdisk", new { Id = (string)server["Id"], Name = (string)server["Name"], Address = "localhost", otherLogin.Port })["Type"]);
                var refused = Send(HttpMethod.Get, "api/disk?rows=50&page=1");
                Assert.Equal("Error", (string)refused["Type"]);
                Assert.Contains(nameof(AuthenticationFailedException), (string)refused["Message"]);
            }
            finally
            {
                ProuHost.Stop(true);
                cachedCertificateManager.SetValue(null, null);
                database.Stop();
            }
        }
    }
}
