/*
 * Adds SAML single sign-on as a service provider, mounted under the saml path. The constructor
 * reads stored SAML settings, builds one identity-provider configuration from them, and installs
 * it as the library's global configuration before wiring the routes. Sign-on redirects the browser
 * to the identity provider. The provider's reply is posted to the assertion consumer service,
 * which turns the assertion's attributes into claims and a user, creates a session and logs the
 * browser in. Authenticated users can also import identity-provider metadata into the stored
 * settings or export this provider's own metadata.
 */
using ComponentSpace.SAML2;
using ComponentSpace.SAML2.Configuration;
using ComponentSpace.SAML2.Utility;
using Nancy;
using Nancy.Authentication.Forms;
using Nancy.Cookies;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Extensions.CollectionExtensions;
using ProfileUnity.Public.Extensions.DictionaryExtensions;
using ProfileUnity.Public.Extensions.ObjectExtensions;
using ProfileUnity.Public.Extensions.StringExtensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.Security.Credentials;
using ProfileUnity.Web.Common;
using ProfileUnity.Web.Saml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;

namespace ProfileUnity.Web.Modules.Main
{
    public class SamlModule : MainModule
    {

        private readonly IKeyValueManager _keyValueManager;

        private const int PROU_SAML_ID = 8000;
        /// <summary>
        /// Fallback local provider name, used when the stored settings have no IdentifierEntityId.
        /// </summary>
        private const string PROU_PARTNER_NAME = "profileunity-saml-support";


        /// <summary>
        /// Both URLs are derived from the base URI and written into the metadata that GetMetadata
        /// exports.
        /// </summary>
        private readonly string _fullAssertionUrl;
        private readonly string _fullLogoutUrl;
        /// <summary>
        /// Built only in the constructor, so settings saved later by PostMetadata do not reach this
        /// field in an existing instance.
        /// </summary>
        private readonly SAMLConfiguration _samlConfiguration;
        private readonly ICertificateManager _certificateManager;

        public SamlModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager,
                          ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IKeyValueManager keyValueManager,
                          IRoleManager roleManager, ILicenseManager licenseManager, IProuMongoDbHelpers prouMongoDbHelpers, ICertificateManager certificateManager) :
            base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "saml")
        {
            _keyValueManager = keyValueManager;
            _certificateManager = certificateManager;

            // The base URI must end in a slash, because the format adds none: a base of host/app/
            // gives host/app/saml/assertionconsumerservice and host/app/logout.
            _fullAssertionUrl = $"{WebServiceManager.BaseUri}saml/assertionconsumerservice";
            _fullLogoutUrl = $"{WebServiceManager.BaseUri}logout";


            // Read with a null user id; when nothing is stored, a fresh SamlSettings is used so
            // the configuration still builds, just from default values.
            var settings = _keyValueManager.GetByKey<SamlSettings>(null, "saml-settings") ?? new SamlSettings();

            _samlConfiguration = new SAMLConfiguration
            {
                Id = PROU_SAML_ID,
                LocalServiceProviderConfiguration = new LocalServiceProviderConfiguration
                {
                    Name = (settings.IdentifierEntityId ?? PROU_PARTNER_NAME),

                    AssertionConsumerServiceUrl = $"{webServiceManager.BaseUri}saml/assertionconsumerservice",

                    LocalCertificates = new List<CertificateConfiguration>() { new CertificateConfiguration() { Thumbprint = settings.LocalCertificateThumbprint}}
                },
                PartnerIdentityProviderConfigurations = new[]
                {
                                      new PartnerIdentityProviderConfiguration
                                      {
                                          // Only one partner identity provider is configured, and
                                          // sign-on and metadata export both take the first entry.
                                          Name = settings.IdpName,
                                          SignAuthnRequest = true,
                                          SingleSignOnServiceUrl = settings.IdpSignOnUrl,
                                          SingleLogoutServiceUrl = settings.IdpLogoutUrl,
                                          PartnerCertificates = new List<CertificateConfiguration>() { new CertificateConfiguration() { Thumbprint = settings.PartnerCertificateThumbprint} },

                                          DisableInResponseToCheck = true,

                                          WantAssertionOrResponseSigned = true

                                      }
                                  },
            };


            // The property is static, so this configuration applies process-wide and each
            // construction of the module replaces the previous one.
            SAMLController.Configuration = _samlConfiguration;


            // Sign-on and the assertion consumer service have no authentication check because they
            // run before a session exists; the metadata routes check inside their handlers.
            Get["signon"] = GetSignOn;

            Get["metadata"] = GetMetadata;
            Post["metadata"] = PostMetadata;


            /* ASSERTION CONSUMER SERVICE */
            Post["assertionconsumerservice"] = PostAssertionConsumerService;

        }


        /// <summary>
        /// Imports identity-provider metadata and merges the first provider found into the current
        /// user's saml-settings. Exceptions raised in the body are returned as an error message
        /// instead of propagating.
        /// </summary>
        private object PostMetadata(dynamic arg)
        {
            WebMessage json = CreateSuccessMessage();

            try
            {
                this.RequiresAuthentication();

                ThrowErrorIfNotAuthorized();

                // **** Get input parameters

                string metadataUrl = Request.Form.metadataUrl;


                // *** Get Uploaded file

                var postedFile = Request.Files.FirstOrDefault();
                
                // With a null XmlResolver, loading does not resolve external entities or DTDs.
                XmlDocument xml = new XmlDocument { XmlResolver = null };

                // Existing settings are loaded first, so any field the import does not set keeps
                // its stored value.
                var s =  _keyValueManager.GetByKey<SamlSettings>(CurrentUserId, "saml-settings") ?? new SamlSettings();

                // An uploaded file takes precedence over the URL; with neither, an alert is
                // returned and nothing is saved.
                if (postedFile != null)
                {


                    xml.Load(postedFile.Value);

                } else if (metadataUrl.IsNotEmpty())
                {

                    using (var wc = new WebClient())
                    {

                        var stream = wc.OpenRead(metadataUrl);

                        if (stream != null)
                        {
                            xml.Load(stream);
                        }
                    }

                }
                else
                {
                    return CreateAlertMessage("No Identity Providers found.");
                }



                var entity = new ComponentSpace.SAML2.Metadata.EntityDescriptor(xml.DocumentElement);

                using (var tempDirectory = new DisposableDirectory())
                {
                    // The importer is given the temporary directory, and the certificate files it
                    // reports are read by FileName below, so that reading must happen inside this
                    // using block.
                    var idpConfigs = MetadataImporter.ImportIdentityProviders(entity, tempDirectory.FullName);

                    var idp = idpConfigs.FirstOrDefault();
                    if (idp == null) return CreateAlertMessage("No Identity Providers found.");


                    var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2();

                    // X509Certificate2.Import replaces the object's contents on each call, so with
                    // several partner certificates the stored thumbprint is that of the last one.
                    if (idp.PartnerCertificates != null && idp.PartnerCertificates.Any())
                    {
                        foreach (var certConfig in idp.PartnerCertificates)
                            cert.Import(certConfig.FileName);

                        s.PartnerCertificateThumbprint = cert.Thumbprint;
                    }

                    s.IdpName = idp.Name;
                    s.IdpLogoutUrl = idp.SingleLogoutServiceUrl;
                    s.IdpSignOnUrl = idp.SingleSignOnServiceUrl;
                    s.LocalCertificateThumbprint = _certificateManager.CurrentCertificate.Thumbprint;

                    // Only the stored settings change here; the running SAML configuration keeps
                    // what the constructor built.
                    _keyValueManager.SetByKey(CurrentUserId, "saml-settings", s);

                }

            }
            catch (Exception ex)
            {

                json = CreateErrorMessage(ex);
            }

            return json;
        }





        /// <summary>
        /// Exports this provider's metadata as XML. A plain text message is returned instead when
        /// the library has no certificate manager or either certificate lookup returns null.
        /// </summary>
        private object GetMetadata(dynamic arg)
        {
         

            this.RequiresAuthentication();
            ThrowErrorIfNotAuthorized();

            var sc = ComponentSpace.SAML2.SAMLController.CertificateManager;
            if (sc == null) return "Saml is not properly configured. Ensure your certificate is correct.";

            var partner = _samlConfiguration.PartnerIdentityProviderConfigurations.FirstOrDefault();

            var xmlSignCert = sc.GetLocalServiceProviderSignatureCertificates(_samlConfiguration.LocalServiceProviderConfiguration, partner);
            var xmlEncryptionCerts = sc.GetPartnerIdentityProviderSignatureCertificates(partner);

            if (xmlSignCert == null || xmlEncryptionCerts == null)
                return "Saml is not properly configured. Ensure your certificate is correct.";


            IList<System.Security.Cryptography.X509Certificates.X509Certificate2> signingCerts = xmlSignCert;
            IList<System.Security.Cryptography.X509Certificates.X509Certificate2> encryptionCerts = xmlEncryptionCerts;


            var metaDataDescriptor = MetadataExporter.Export(SAMLController.Configuration, encryptionCerts, signingCerts, _fullAssertionUrl, _fullLogoutUrl, partner.ProviderName);
            var xmlElem = metaDataDescriptor.ToXml();


            return Response.AsXml(xmlElem);
        }


        /// <summary>
        /// Starts sign-on from this side: InitiateSSO writes a redirect into Saml.Context.Response,
        /// and this handler copies that URL and the cookies into a Nancy redirect.
        /// </summary>
        private object GetSignOn(dynamic arg)
        {

            LogManager.Info("Single Sign-On call made...");


            // Required Cookies

            using (Saml)
            {


                string returnUrl = Request.Query.returnUrl;

                // The return URL becomes a fragment on the base URI, so returnUrl "dashboard"
                // gives base/#dashboard; an empty returnUrl gives only the base URI.
                string returnUri = $"{WebServiceManager.BaseUri}{(returnUrl.IsEmpty() ? "" : "#" + returnUrl)}";

                var partner = SAMLController.Configuration.PartnerIdentityProviderConfigurations.FirstOrDefault();


                var partnerName = partner?.Name;

                LogManager.Debug($" ## SAMLServiceProvider.IsSSO RESULT: {SAMLServiceProvider.IsSSO()}");

                SAMLServiceProvider.InitiateSSO(Saml.Context.Response, returnUri, partnerName);

                var links = ((SAMLHttpResponse)Saml.Context.Response).URL;

                var response = Response.AsRedirect(links);


                // The browser's own cookies are sent back first, then the ones the library set, so
                // both kinds are present on the redirect.
                response.Cookies.AddRange(Request.Cookies.Select(c => new NancyCookie(c.Key, c.Value)));

                var samlCookies = Saml.Context.Response.Cookies;

                response.Cookies.AddRange(samlCookies.AllKeys.Select(k => samlCookies[k].MapTo<NancyCookie>()));


                // DateTime.MinValue is the default for an unset HttpCookie expiry; changing it to
                // null makes these session cookies rather than already expired ones.
                foreach (var c in response.Cookies.Where(x => x.Expires == DateTime.MinValue))
                    c.Expires = null;







                return response;

            }

        }



        /// <summary>
        /// Builds a SamlUser from the claims. A missing "name" key throws KeyNotFoundException;
        /// that name serves as the email and is split into account and domain. Groups may be a
        /// single value or an array: one group gives a one-entry map and three give three, each
        /// keyed and valued by the same string. Duplicate group values make ToDictionary throw. A
        /// missing given name or surname falls back to the account name.
        /// </summary>
        private IUser GetUser(Dictionary<string, object> claims)
        {
            LdapUtility.ParseDomainAndUser(claims["name"] as string, out var accountName, out var domain);

            var groups = claims.TryGetValue("groups", out var g) ? (g as object[] ?? new[] { g }) : new object[0];

            var user = new SamlUser()
            {
                Email = claims["name"] as string,
                
                AccountName = accountName,
                
                Domain = domain,

                GroupSids = groups.ToDictionary(x => (string)x, x => (string)x)
            };

            if (claims.TryGetValue("givenname", out var gn))
                user.GivenName = gn as string;
            else
                user.GivenName = accountName;

            if (claims.TryGetValue("surname", out var sn))
                user.SurName = sn as string;
            else
                user.SurName = accountName;


            return user;
        }


        /// <summary>
        /// ReceiveSSO runs before the try, so its failures propagate unhandled. A failure in claim
        /// mapping, user building or session creation leads to an optional single logout and a
        /// redirect to returnURL with authFail appended.
        /// </summary>
        private object PostAssertionConsumerService(dynamic arg)
        {
            LogManager.Info("SSO Assertion POST call made...");

            using (Saml)
            {

                LogManager.Debug("SAML RESPONSE received.");

                LogManager.Debug($" ## IsSSOCompletionPending RESULT: {SAMLServiceProvider.IsSSOCompletionPending()}");

                
                SAMLServiceProvider.ReceiveSSO(Saml.Context.Request, out bool inResponseTo, out string partnerName, out string authContext, out string userName, out ComponentSpace.SAML2.Assertions.SAMLAttribute[] attributes, out string returnURL);

                LogManager.Debug($"SSO isInResponseTo: {inResponseTo}");
                LogManager.Debug($"SSO partnerName: {partnerName}");
                LogManager.Debug($"SSO authContext: {authContext}");

                LogManager.Debug(" ## CALLS AFTER RECEIVE SSO");

                LogManager.Debug($" ## CanSLO RESULT: {SAMLServiceProvider.CanSLO()}");
                LogManager.Debug($" ## IsSSO RESULT: {SAMLServiceProvider.IsSSO()}");



                var creds = new SamlCredentials(userName);

                var samlCookies = Saml.Context.Response.Cookies;

                try
                {


   

                    // A name that parses as an absolute URI is cut to its last path segment, so
                    // one ending in /claims/surname becomes surname; other names stay whole. Two
                    // attributes mapping to the same key make ToDictionary throw into the catch.
                    var claims = attributes.ToDictionary(x => {
                            if (Uri.TryCreate(x.Name, UriKind.Absolute, out var uri))
                                return uri.Segments[uri.Segments.Length - 1];

                            return x.Name;

                        }, 
                        y =>
                        {
                            // A single-valued attribute stores its value directly and a
                            // multi-valued one stores an array; GetUser accepts groups in either
                            // form.
                            return y.Values.Count == 1 ? y.Values[0].Data : y.Values.Select(v => v.Data).ToArray();

                        });

                  

                    var user = GetUser(claims);

                    var session = SessionManager.Create(Request.UserHostAddress, Request.Headers.UserAgent, creds, user, claims);

                    // This is what we are using for the /secure policy redirect here.
                    SessionManager.AddTag(session.Id.ToString(), "secure-policy-agreed");

                    // This is local time plus the configured timeout, such as 30 minutes from now.
                    // The login cookie and every SAML cookie get this same expiry so they lapse
                    // together.
                    DateTime? expiry = DateTime.Now.AddMinutes(WebServiceManager.Settings.WebSessionTimeoutInMinutes);

                    var response = this.LoginAndRedirect(session.Id, expiry, returnURL);

                    response.Cookies.AddRange(samlCookies.AllKeys.Select(k =>
                    {
                        var cookie = samlCookies[k].MapTo<NancyCookie>();
                        cookie.Expires = expiry;
                        return cookie;
                    }));

                    return response;
                }
                catch (Exception ex)
                {
                    LogManager.Error(ex, "Post assrt");

                    // Single logout is attempted only when the library reports it is possible;
                    // either way, execution falls through to the authFail redirect.
                    if (SAMLServiceProvider.CanSLO())
                    {
                        SAMLServiceProvider.InitiateSLO(Saml.Context.Response, "Authorization failure: " + ex.Message, returnURL + "?authFail");
                    }
                }


                return Response.AsRedirect(returnURL + "?authFail");

            }
        }
    }
}
