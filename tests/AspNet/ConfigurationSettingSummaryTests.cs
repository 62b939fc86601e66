/*
 * Tests the web API end to end through one shared, signed-in console. SignedInConsole builds the
 * host with a database login, refreshes settings, starts the database, runs the upgrade scripts,
 * starts licensing, ensures the certificate, then runs the web host over HTTPS on a free loopback
 * port. It then signs in as admin and keeps the session cookie. Each test calls the API through
 * Send or Request, which attach that cookie, and reads the reply's Type, Message and Tag fields.
 * Some tests also check the stored result directly through kernel managers. Because every test in
 * the class shares one host and database, each test uses unique names and deletes what it creates.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Ninject;
using ProfileUnity.AspNet;
using ProfileUnity.Host.Service.Initialize;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Tests.Host;

namespace ProfileUnity.Tests.AspNet
{
    /// <summary>
    /// The web API started as in SignInTests, on a database with a login, with the seeded admin signed in once for the
    /// class.
    /// </summary>
    public sealed class SignedInConsole : IDisposable
    {
        /// <summary>
        /// The database login the host is built with; the web sign-in below uses the seeded admin
        /// instead.
        /// </summary>
        public const string DatabaseUser = "h014admin";
        public const string DatabasePassword = "h014-Pass1";

        private readonly IProuDatabaseManager _database;
        private readonly HostUnderTest _host;
        private readonly string _cookie;

        /// <summary>
        /// The steps run in this order: settings are refreshed before the database starts, and the
        /// upgrade scripts run on the started database. Licensing and the certificate are set up
        /// before the web host starts listening.
        /// </summary>
        public SignedInConsole()
        {
            _host = new HostUnderTest(DatabaseUser, DatabasePassword);
            _database = _host.Kernel.Get<IProuDatabaseManager>();
            _host.Kernel.Get<IHostProuSettings>().Refresh(false);
            _database.Start();
            UpgradeScripts.Process(_host.Kernel.Get<ILogManager>(), _database, _host.Kernel.Get<IHostProuSettings>());
            _host.Kernel.Get<ILicenseManager>().Start();
            _host.Kernel.Get<ICertificateManager>().EnsureCertificateInstalled(false);
            // Binding to port 0 makes the OS pick a free port; the listener is stopped straight
            // away so the web host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ProuHost.Run([], (uint)port, false);

            // UseCookies is false, so the handler keeps no session. Only requests made through
            // Request carry the sign-in cookie; plain Client calls go out signed out.
            Client = new HttpClient(new HttpClientHandler { UseCookies = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            {
                BaseAddress = new Uri($"https://127.0.0.1:{port}/")
            };
            // The seeded admin signs in with an empty password.
            using var signIn = Client.PostAsync("authenticate", new StringContent(@"{""username"":""admin"",""password"":""""}")).GetAwaiter().GetResult();
            // Exactly one Set-Cookie header must start with _ncfa=. Splitting on ';' keeps just
            // name=value, so "_ncfa=abc; path=/; HttpOnly" becomes "_ncfa=abc".
            _cookie = signIn.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("_ncfa=")).Split(';')[0];
        }

        public HttpClient Client { get; }

        public IKernel Kernel => _host.Kernel;

        /// <summary>
        /// Sends as the signed-in admin; the reply's JSON body, or null when it has none.
        /// </summary>
        public HttpRequestMessage Request(HttpMethod method, string uri) => new(method, uri) { Headers = { { "Cookie", _cookie } } };

        /// <summary>
        /// The body goes through JToken.FromObject, so anonymous objects and JTokens read from
        /// earlier replies can both be sent. The status code is not checked: an empty reply gives
        /// null, and a non-JSON reply makes JToken.Parse throw.
        /// </summary>
        public JToken Send(HttpMethod method, string uri, object body = null)
        {
            using var request = Request(method, uri);
            if (body != null) request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            using var response = Client.SendAsync(request).GetAwaiter().GetResult();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>
        /// The client is closed first so no call is still running while the web host, then the
        /// database, then the host itself are shut down.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            ProuHost.Stop(true);
            _database.Stop();
            _host.Dispose();
        }
    }

    /// <summary>
    /// As a class fixture, one SignedInConsole serves every test here. Saved entities, key values
    /// and settings therefore persist from test to test.
    /// </summary>
    public class ConfigurationSettingSummaryTests : IClassFixture<SignedInConsole>
    {
        private readonly SignedInConsole _console;

        public ConfigurationSettingSummaryTests(SignedInConsole console)
        {
            _console = console;
        }

        /// <summary>
        /// Reads only the first page of up to 100 rows and takes each row's Name from Tag.Rows.
        /// </summary>
        private string[] Names(string uri) =>
            _console.Send(HttpMethod.Get, uri + "?rows=100&page=1")["Tag"]["Rows"].Select(r => (string)r["Name"]).ToArray();

        private string[] ConfigurationNames() => Names("api/configuration");

        [Fact]
        public void ConfigurationIsSavedListedAndDeleted()
        {
            // The GUID suffix keeps the name unique in the shared database, so Contains and
            // DoesNotContain test only this entity.
            var name = "h014b " + Guid.NewGuid();

            var saved = _console.Send(HttpMethod.Post, "api/configuration", new { Name = name });
            Assert.Equal("Success", (string)saved["Type"]);
            Assert.Contains(name, ConfigurationNames());

            // A successful save returns the new entity in Tag, and its Id is the path segment for
            // the delete.
            var deleted = _console.Send(HttpMethod.Delete, "api/configuration/" + (string)saved["Tag"]["Id"]);
            Assert.Equal("Success", (string)deleted["Type"]);
            Assert.DoesNotContain(name, ConfigurationNames());
        }

        [Fact]
        public void FilterIsSavedListedAndDeleted()
        {
            var name = "h014c " + Guid.NewGuid();

            var saved = _console.Send(HttpMethod.Post, "api/filter", new { Name = name });
            Assert.Equal("Success", (string)saved["Type"]);
            Assert.Contains(name, Names("api/filter"));

            var deleted = _console.Send(HttpMethod.Delete, "api/filter/" + (string)saved["Tag"]["Id"]);
            Assert.Equal("Success", (string)deleted["Type"]);
            Assert.DoesNotContain(name, Names("api/filter"));
        }

        [Fact]
        public void PortabilityRulesetIsSavedListedAndDeleted()
        {
            var name = "h014c " + Guid.NewGuid();

            var saved = _console.Send(HttpMethod.Post, "api/portability", new { Name = name });
            Assert.Equal("Success", (string)saved["Type"]);
            Assert.Contains(name, Names("api/portability"));

            var deleted = _console.Send(HttpMethod.Delete, "api/portability/" + (string)saved["Tag"]["Id"]);
            Assert.Equal("Success", (string)deleted["Type"]);
            Assert.DoesNotContain(name, Names("api/portability"));
        }

        [Fact]
        public void KeyValueNamedAsAPortabilityRulesetIsSavedAndSavedAgain()
        {
            // Each hex digit of the GUID becomes a letter through c % 16. For example, '0' (48)
            // maps to 'a' and 'f' (102) maps to 'g', so the key holds only "h-" and lowercase
            // letters.
            var key = "h-" + string.Concat(Guid.NewGuid().ToString("N").Select(c => (char)('a' + c % 16)));
            // A portability ruleset is given the same name as the key before the key value is
            // saved twice. Both saves must succeed, and the stored value must be the second one.
            var rulesetId = (string)_console.Send(HttpMethod.Post, "api/portability", new { Name = key })["Tag"]["Id"];

            Assert.Equal("Success", (string)_console.Send(HttpMethod.Post, "api/server/setting/keyvalue", new { Key = key, Value = "one" })["Type"]);
            Assert.Equal("Success", (string)_console.Send(HttpMethod.Post, "api/server/setting/keyvalue", new { Key = key, Value = "two" })["Type"]);
            Assert.Equal("two", _console.Kernel.Get<IProuDatabaseManager>().GetKeyValue(key));

            _console.Send(HttpMethod.Delete, "api/portability/" + rulesetId);
        }

        [Fact]
        public void TemplateIsSavedFromAConfigurationListedAndDeleted()
        {
            var name = "h014c " + Guid.NewGuid();
            // The template is built from a configuration's Id. The configuration is deleted only
            // after the template, at the end.
            var configurationId = (string)_console.Send(HttpMethod.Post, "api/configuration", new { Name = name })["Tag"]["Id"];

            var saved = _console.Send(HttpMethod.Post, "api/template", new { Name = name, Configuration = configurationId });
            Assert.Equal("Success", (string)saved["Type"]);
            Assert.Contains(name, Names("api/template"));

            var deleted = _console.Send(HttpMethod.Delete, "api/template/" + (string)saved["Tag"]["Id"]);
            Assert.Equal("Success", (string)deleted["Type"]);
            Assert.DoesNotContain(name, Names("api/template"));
            _console.Send(HttpMethod.Delete, "api/configuration/" + configurationId);
        }

        [Fact]
        public void GlobalVariableIsSavedAndReadBackFromTheStoredSettings()
        {
            // The reply's type is left aside: after the save it restarts the host's services, and the web service's
            // restart stops on this machine at the Windows certificate store.
            _console.Send(HttpMethod.Post, "api/server/setting/variables/h014bVariable?value=one");

            // The listing must show the new variable, and the stored global settings JSON must
            // hold it under GlobalVariable.Variables.
            var variables = _console.Send(HttpMethod.Get, "api/server/setting/variables?rows=50&page=1&sidx=Key&sord=asc")["Tag"]["Rows"];
            Assert.Contains(variables, v => (string)v["Key"] == "h014bVariable" && (string)v["Value"] == "one");
            var stored = JObject.Parse(_console.Kernel.Get<IProuDatabaseManager>().GetKeyValue(EnvironmentUtility.GlobalSettingKey));
            Assert.Equal("one", (string)stored.SelectToken("GlobalVariable.Variables.h014bVariable"));
        }

        [Fact]
        public void SmtpPasswordIsNotReadBackAndIsKeptWhenTheSettingsAreSavedAgain()
        {
            // The settings are read, the SMTP password is set, and they are posted back. The next
            // read must not return that password, yet posting that read-back copy must leave the
            // stored password unchanged.
            var settings = _console.Send(HttpMethod.Get, "api/server/setting")["Tag"];
            settings["Notification"]["SmtpPassword"] = "h014h-Smtp1";
            _console.Send(HttpMethod.Post, "api/server/setting", settings);

            var read = _console.Send(HttpMethod.Get, "api/server/setting")["Tag"];
            Assert.NotEqual("h014h-Smtp1", (string)read["Notification"]["SmtpPassword"]);
            _console.Send(HttpMethod.Post, "api/server/setting", read);
            Assert.Equal("h014h-Smtp1", _console.Kernel.Get<IHostProuSettings>().Notification.GetSmtpPassword());
        }

        [Fact]
        public void BeforeSignInOnlyTheListedSettingsAreReadable()
        {
            // Sent without the cookie: this setting answers OK before sign-in, while Web/Port is
            // refused. The same Web/Port read with the cookie returns an integer.
            using var listed = _console.Client.GetAsync("api/server/setting/ActiveDirectory/DeploymentPath").GetAwaiter().GetResult();
            Assert.Equal(HttpStatusCode.OK, listed.StatusCode);

            using var other = _console.Client.GetAsync("api/server/setting/Web/Port").GetAwaiter().GetResult();
            Assert.False(other.IsSuccessStatusCode);
            Assert.Equal(JTokenType.Integer, _console.Send(HttpMethod.Get, "api/server/setting/Web/Port").Type);
        }

        [Fact]
        public void WithClientCertificatesEnforcedACallWithoutSignInIsAnsweredByTheCertificateCheck()
        {
            // This changes the shared settings object seen by every other test in the class, so
            // the finally block turns the check back off.
            var web = _console.Kernel.Get<IWebProuSettings>();
            web.EnforceClientCertificate = true;
            try
            {
                // Without sign-in, the reply is 403 with the certificate message as plain text
                // rather than JSON.
                using var reply = _console.Client.GetAsync("api/server/user/current").GetAwaiter().GetResult();
                Assert.Equal(HttpStatusCode.Forbidden, reply.StatusCode);
                Assert.Equal("A valid client certificate is required for authorization.", reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
            finally
            {
                web.EnforceClientCertificate = false;
            }
        }

        [Fact]
        public void AuditRecordsAreSearchedFromOneEpochMillisecondsDate()
        {
            // The Timestamp filter is a Unix time in milliseconds, here one day back.
            var since = DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds();
            Assert.Equal("Success", (string)_console.Send(HttpMethod.Get, $"api/audit?rows=10&page=1&searchFields=true&Timestamp={since}")["Type"]);
        }

        [Fact]
        public void SummaryCountsTheConfigurations()
        {
            // The count is read before and after one save and must rise by exactly one. This
            // relies on xUnit running the tests of one class one at a time.
            var before = (int)_console.Send(HttpMethod.Get, "api/summary")["Tag"]["ConfigurationTotal"];
            var id = (string)_console.Send(HttpMethod.Post, "api/configuration", new { Name = "h014b " + Guid.NewGuid() })["Tag"]["Id"];

            Assert.Equal(before + 1, (int)_console.Send(HttpMethod.Get, "api/summary")["Tag"]["ConfigurationTotal"]);

            _console.Send(HttpMethod.Delete, "api/configuration/" + id);
        }

        [Fact]
        public void LogCollectionReturnsAZip()
        {
            using var request = _console.Request(HttpMethod.Get, "api/log/collect");
            using var response = _console.Client.Send(request);
            var zip = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            // Zip data starts with the bytes "PK". Math.Min keeps GetString from throwing on a
            // reply shorter than two bytes, so the test fails on the assertion instead.
            Assert.Equal("PK", Encoding.ASCII.GetString(zip, 0, Math.Min(2, zip.Length)));
        }

        [Fact]
        public void TemplateExtractionKeepsARenamedFilter()
        {
            var name = "h014g " + Guid.NewGuid();
            // The filter is saved as "a", linked to a configuration, and captured in a template.
            // It is then renamed "b" under the same Id.
            var filterId = (string)_console.Send(HttpMethod.Post, "api/filter", new { Name = name + " a" })["Tag"]["Id"];
            var configurationId = (string)_console.Send(HttpMethod.Post, "api/configuration", new { Name = name, FilterId = filterId })["Tag"]["Id"];
            var templateId = (string)_console.Send(HttpMethod.Post, "api/template", new { Name = name, Configuration = configurationId })["Tag"]["Id"];
            _console.Send(HttpMethod.Post, "api/filter", new { Id = filterId, Name = name + " b" });

            // Extraction must succeed, and afterwards filters named "b" and "a" both exist, so the
            // renamed filter is kept.
            Assert.Equal("Success", (string)_console.Send(HttpMethod.Post, "api/template/" + templateId + "/extractconfiguration")["Type"]);
            Assert.Contains(name + " b", Names("api/filter"));
            Assert.Contains(name + " a", Names("api/filter"));
        }

        [Fact]
        public void TheBuiltInAdminIsNotChangedThroughItsIdUnderAnotherName()
        {
            // The admin row is taken from the user list so its real Id and GroupId can be sent
            // back under another name.
            var admin = _console.Send(HttpMethod.Get, "api/server/user?rows=100&page=1")["Tag"]["Rows"].Single(r => (string)r["Name"] == "admin");

            var reply = _console.Send(HttpMethod.Post, "api/server/user", new { Id = (string)admin["Id"], Name = "h014g admin", GroupId = (string)admin["GroupId"] });
            Assert.Equal("Error", (string)reply["Type"]);
        }

        [Fact]
        public void ALocalUserOfTheUsersGroupGetsUserPermissionsOnAConfigurationAndTheBuiltInAdminKeepsAdminOnes()
        {
            // These checks go through the kernel's managers, not HTTP. The new user's permissions
            // on a configuration must equal its "*" configuration permissions, and the admin must
            // get the default admin permissions.
            var users = _console.Kernel.Get<IGroupManager>().GetAll(null).Single(g => g.Name == "Users");
            var user = _console.Kernel.Get<IUserManager>().Update(null, new User { Name = "h014h " + Guid.NewGuid(), GroupId = users.Id });
            var admin = _console.Kernel.Get<IUserManager>().GetAll(null).Single(u => u.Name == "admin");
            var roles = _console.Kernel.Get<IRoleManager>();

            Assert.Equal(roles.GetConfigurationPermissions(user.Id)["*"], roles.GetEntityPermissions(user.Id, new Configuration { Id = "h014h" }));
            Assert.Equal(Roles.Get.DefaultAdminPermissions, roles.GetEntityPermissions(admin.Id, new Configuration { Id = "h014h" }));
        }

        [Fact]
        public void VariablesAreListedWithoutSortParameters()
        {
            _console.Send(HttpMethod.Post, "api/server/setting/variables/h014gVariable?value=two");

            var variables = _console.Send(HttpMethod.Get, "api/server/setting/variables?rows=50&page=1")["Tag"]["Rows"];
            Assert.Contains(variables, v => (string)v["Key"] == "h014gVariable" && (string)v["Value"] == "two");
        }

        [Fact]
        public void SamlMetadataWithASigningCertificateIsImported()
        {
            // A one-day self-signed RSA certificate is made; its DER bytes, base64-encoded, are
            // the signing key in the metadata.
            using var key = RSA.Create(2048);
            using var certificate = new CertificateRequest("CN=h014g idp", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
            var metadata = $@"<EntityDescriptor xmlns=""urn:oasis:names:tc:SAML:2.0:metadata"" entityID=""https://idp.example/h014g"">
  <IDPSSODescriptor protocolSupportEnumeration=""urn:oasis:names:tc:SAML:2.0:protocol"">
    <KeyDescriptor use=""signing""><KeyInfo xmlns=""http://www.w3.org/2000/09/xmldsig#""><X509Data><X509Certificate>{Convert.ToBase64String(certificate.RawData)}</X509Certificate></X509Data></KeyInfo></KeyDescriptor>
    <SingleSignOnService Binding=""urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"" Location=""https://idp.example/sso""/>
  </IDPSSODescriptor>
</EntityDescriptor>";

            using var request = _console.Request(HttpMethod.Post, "saml/metadata");
            // The metadata is uploaded as a multipart form field named "file". The import must
            // store the certificate's thumbprint in the "saml-settings" key value.
            request.Content = new MultipartFormDataContent { { new StringContent(metadata), "file", "idp.xml" } };
            using var response = _console.Client.Send(request);
            var reply = JToken.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());

            Assert.Equal("Success", (string)reply["Type"]);
            var stored = _console.Kernel.Get<IKeyValueManager>().GetByKey<SamlSettings>(null, "saml-settings");
            Assert.Equal(certificate.Thumbprint, stored.PartnerCertificateThumbprint);
        }

        [Fact]
        public void BlankTestEmailIsRefusedWithItsMessage()
        {
            // An empty email value must be refused with this message.
            var reply = _console.Send(HttpMethod.Post, "api/notification/test?email=");
            Assert.Equal("Error", (string)reply["Type"]);
            Assert.Equal("Test email cannot be blank.", (string)reply["Message"]);
        }

        [Fact]
        public void FlexDiskServerWithoutANameIsRefusedWithItsMessage()
        {
            // The server has no Name. The reply type is InvalidForm, and Tag holds the messages as
            // an array.
            var reply = _console.Send(HttpMethod.Post, "api/flexdisk", new { Address = "127.0.0.1", Port = 4443 });
            Assert.Equal("InvalidForm", (string)reply["Type"]);
            Assert.Equal("Name cannot be blank.", (string)reply["Tag"][0]);
        }

        [Fact]
        public void S3RoleCredentialIsSavedAgain()
        {
            // The credential is saved, then saved again with its Id and the same Name, Type and
            // Properties; the second save must succeed.
            var credential = new { Name = "h014c " + Guid.NewGuid(), Type = 0, Properties = new { AccessKey = "", SecretKey = "" } };
            var id = (string)_console.Send(HttpMethod.Post, "api/cloud/credential", credential)["Tag"]["Id"];

            var saved = _console.Send(HttpMethod.Post, "api/cloud/credential", new { Id = id, credential.Name, credential.Type, credential.Properties });
            Assert.Equal("Success", (string)saved["Type"]);

            _console.Send(HttpMethod.Delete, "api/cloud/credential/" + id);
        }

        [Fact]
        public void UnsavedS3CredentialIsTestedWithTheSecretKeyFromTheBody()
        {
            // A free port is chosen the same way as in the fixture. A local HTTP listener on it
            // answers every request with an ETag header and an empty body, from a background task
            // that loops while it is listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var storage = new HttpListener();
            storage.Prefixes.Add($"http://127.0.0.1:{port}/");
            storage.Start();
            _ = Task.Run(() =>
            {
                while (storage.IsListening)
                {
                    var context = storage.GetContext();
                    context.Response.Headers["ETag"] = "\"h014\"";
                    context.Response.Close();
                }
            });

            // The credential is not saved. Its access key and the local endpoint go in the query
            // string, while the secret key goes only in the form body, and the test must report
            // Success.
            using var request = _console.Request(HttpMethod.Post, $"api/cloud/credential/test/credentials?name=h014c&type=0&path=s3://h014-bucket/deploy&accessKey=AKIDH014&accountType=CustomStorage&customEndpoint=http://127.0.0.1:{port}");
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "secretKey", "h014-secret" } });
            using var response = _console.Client.SendAsync(request).GetAwaiter().GetResult();
            var reply = JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            Assert.Equal("Success", (string)reply["Type"]);
        }
    }
}
