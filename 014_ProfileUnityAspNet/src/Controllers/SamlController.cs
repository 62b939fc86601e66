/*
 * Implements the SAML service-provider endpoints: starting single sign-on, consuming the identity
 * provider's assertion, importing identity-provider metadata into stored settings, exporting local
 * metadata to a file, and printing the current configuration as text. In Assertion, the result of
 * ReceiveSsoAsync is flattened into a name-to-value dictionary, GetUser turns that into a
 * SamlUser, a session is created and tagged, the user is mapped back from the session id, and a
 * JWT is written to the auth cookie before a local redirect. PostMetaData stores SamlSettings for
 * the current user under the "saml-settings" key. The other endpoints read configuration only
 * through the SAML configuration manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using ComponentSpace.Saml2;
using ComponentSpace.Saml2.Assertions;
using ComponentSpace.Saml2.Metadata;
using ComponentSpace.Saml2.Metadata.Export;
using ComponentSpace.Saml2.Metadata.Import;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Global;
using ProfileUnity.Public.Entities.Credentials;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.AspNet.Model.Login;

namespace ProfileUnity.AspNet.Controllers
{
    /// <summary>
    /// The [controller] token gives the route prefix "Saml", so the actions answer at saml/signon,
    /// saml/assertionconsumerservice, saml/metadata, saml/refresh and saml/debug.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class SamlController : ApiControllerBase
    {
        private const int PROU_SAML_ID = 8000;
        private const string PROU_PARTNER_NAME = "profileunity-saml-support";
        /// <summary>
        /// 1048576 is 1024 * 1024, so the size error message divides it by 1024 and reports a 1024
        /// KB limit.
        /// </summary>
        private const int MetadataMaxBytes = 1048576; // 1 MB cap on uploaded/fetched metadata
        /// <summary>
        /// Passed to SafeHttpsFetcher together with the request's abort token, so a URL fetch stops
        /// at whichever comes first: this timeout or the client disconnecting.
        /// </summary>
        private static readonly TimeSpan MetadataFetchTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// One shared static instance is used for both the uploaded-file path and the URL path;
        /// DtdProcessing.Prohibit makes the reader throw on a DOCTYPE, and the null resolver stops
        /// external resources from being resolved.
        /// </summary>
        private static readonly XmlReaderSettings MetadataReaderSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        /// <summary>
        /// Injected services, each assigned once in the constructor and read by the actions below.
        /// </summary>
        private readonly IKeyValueManager _keyValueManager;
        private readonly ICertificateManager _certificateManager;
        private readonly ISamlConfigurationManager _samlConfigurationManager;
        private readonly ISamlServiceProvider _samlServiceProvider;
        private readonly IConfigurationToMetadata _samlConfigurationToMetadata;
        private readonly IMetadataToConfiguration _metadataToConfiguration;
        private readonly IProfileUnityUserMapper _userMapper;
        private readonly IWebServiceManager _webServiceManager;

        /// <summary>
        /// Initializes the SAML controller.
        /// </summary>
        /// <param name="logManager">The manager for handling application event logs.</param>
        /// <param name="keyValueManager"></param>
        /// <param name="certificateManager"></param>
        /// <param name="samlManager"></param>
        /// <param name="samlServiceProvider"></param>
        /// <param name="samlConfigurationToMetadata"></param>
        /// <param name="metadataToConfiguration"></param>
        /// <param name="roleManager"></param>
        /// <param name="sessionManager"></param>
        /// <param name="userMapper"></param>
        /// <param name="webMessageFactory"></param>
        /// <param name="webServiceManager"></param>
        public SamlController(
            ILogManager logManager,
            IKeyValueManager keyValueManager,
            ICertificateManager certificateManager,
            ISamlConfigurationManager samlManager,
            ISamlServiceProvider samlServiceProvider,
            IConfigurationToMetadata samlConfigurationToMetadata,
            IMetadataToConfiguration metadataToConfiguration,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IProfileUnityUserMapper userMapper,
            IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            // The log, role, session and message services go to the base class; _sessionManager,
            // which Assertion uses, is reached through that base.
            _keyValueManager = keyValueManager;
            _certificateManager = certificateManager;
            _samlConfigurationManager = samlManager;
            _samlServiceProvider = samlServiceProvider;
            _userMapper = userMapper;
            _samlConfigurationToMetadata = samlConfigurationToMetadata;
            _metadataToConfiguration = metadataToConfiguration;
            _webServiceManager = webServiceManager;
        }

        /// <summary>
        /// Reload the SAML Configs from file.  Meant to be used after editing the file.
        /// </summary>
        /// <returns></returns>
        [HttpPost("refresh")]
        [Authorize(Policy = "AdminOnly")]
        public IActionResult RefreshSamlConfig()
        {
            // The returned configuration is discarded; the call is made only for its effect, and
            // the response reports success unless the call throws.
            _samlConfigurationManager.GetSamlConfig();
            return Ok(new AppResult<string>("SAML Configuration Refreshed"));
        }

        /// <summary>
        /// SAML SSO Controller
        /// </summary>
        /// <returns></returns>
        [HttpGet("signon")]
        [AllowAnonymous]
        public async Task<IActionResult> Login()
        {
            try
            {
                // This throw is caught below, logged and rethrown, so an unconfigured setup
                // reaches the caller as an unhandled exception rather than as a BadRequest.
                if (!_samlConfigurationManager.IsSamlConfigured())
                {
                    throw new Exception("Invalid SAML Configuration");
                }

                Logger.Info("Starting SAML login process");


                // Actually triggers the redirect
                await _samlServiceProvider.InitiateSsoAsync();

                // Reaching this line means InitiateSsoAsync returned. It is logged at error level,
                // yet the method still goes on to return an EmptyResult.
                Logger.Error("Log message after call to InitiateSsoAsync; redirection failed.");

            }
            catch (Exception ex)
            {
                // Log any errors that occur
                Logger.Error("SAML SSO initiation failed", ex);
                // A bare throw keeps the original stack trace while passing the exception on to
                // the ASP.NET Core pipeline.
                throw;
            }

            // Return an empty result since the redirect happens at the framework level
            return new EmptyResult();
        }

        /// <summary>
        /// The Assertion Consumer Service that is called from the SAML Provider services to establish the login
        /// </summary>
        /// <returns>A HTTP status code. If its successful, it will redirect to the URL associated with the SAML Request. If not, it will return a bad response</returns>
        [HttpPost("assertionconsumerservice")]
        [AllowAnonymous]
        public async Task<IActionResult> Assertion()
        {
            Logger.Info("!!ASSERTION!!");

            try
            {
                // Any exception from receiving or validating the response, or from any later step
                // in this try, ends in the catch below as a BadRequest.
                var receiveSsoResult = await _samlServiceProvider.ReceiveSsoAsync();

                var userId = receiveSsoResult.UserID;
                var attributes = receiveSsoResult.Attributes;

                Logger.Info($"ASSERTION: userid: {userId}");
                // The credentials carry only the user id from the assertion; all other identity
                // data travels in samlAttributes.
                var creds = new SamlCredentials(userId);

                // Built with the default comparer, so keys are case-sensitive: GetUser finds
                // "name" but would not find "Name".
                var samlAttributes = new Dictionary<string, object>();

                // Iterate over each attribute and handle multiple values
                foreach (var attribute in attributes)
                {
                    // An absolute-URI attribute name is reduced to its last path segment, so
                    // ".../identity/claims/name" is stored as "name". A plain name such as
                    // "groups" is used unchanged.
                    var fqIfUri = Uri.TryCreate(attribute.Name, UriKind.Absolute, out var uri);
                    var attributeName = fqIfUri ? uri.Segments[uri.Segments!.Length - 1] : attribute.Name;
                    
                    // Check if the attribute is indexed based on the last part of the name
                    var lastPartStartIndex = attribute.Name.LastIndexOf('/') + 1;
                    
                    // LastIndexOf returns -1 when there is no '/', and adding 1 gives 0, so the
                    // whole name is compared. Names ending in "groups" are always stored as
                    // arrays, even with one value. This lets GetUser cast them to object[]. A
                    // value count of 0 also takes the array branch and gives an empty array.
                    if (attribute.AttributeValues.Count == 1 && !attribute.Name.Substring(lastPartStartIndex).Equals("groups", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Single value, simple assignment
                        samlAttributes[attributeName] = ExtractValueFromSamlAttribute(attribute.AttributeValues[0]);
                    }
                    else
                    {
                        // Multiple values, assign to an array
                        samlAttributes[attributeName] = attribute.AttributeValues
                            .Select(v => ExtractValueFromSamlAttribute(v))
                            .ToArray();
                    }
                }

                // GetUser reads the "name", "groups", "givenname" and "surname" keys; a missing
                // "name" or a duplicate group value throws there and ends in the catch.
                var user = GetUser(samlAttributes);
                // A null RemoteIpAddress makes ToString throw and the request fails as a
                // BadRequest. A missing User-Agent header casts to null.
                var session = _sessionManager.Create(HttpContext.Connection.RemoteIpAddress.ToString(), (string)Request.Headers.UserAgent, creds, user, samlAttributes);


                _sessionManager.AddTag(session.Id.ToString(), "secure-policy-agreed");


                // This must follow Create, because the mapper finds the user by the id of the
                // session just created.
                var u = _userMapper.GetUserFromIdentifier(session.Id);

                // authentication successful so generate json web token
                string jwtToken = GenerateJwtToken(u, 0);


                // HttpOnly hides the token from scripts, and Secure limits it to HTTPS. Lax still
                // sends it on the top-level GET that follows the redirect. With a 30-minute
                // timeout, the cookie expires 30 minutes after login.
                AuthCookieOptions = new CookieOptions()
                {
                    HttpOnly = true,
                    Secure = true,
                    SameSite = SameSiteMode.Lax,
                    Expires = DateTime.UtcNow.AddMinutes(_webServiceManager.Settings.WebSessionTimeoutInMinutes).ToUniversalTime()
                };
                // The cookie is appended before the redirect result is built, so it goes out with
                // the redirect response.
                Response.Cookies.Append(AuthCookieName, jwtToken, AuthCookieOptions);

                // LocalRedirect accepts only local URLs. A RelayState that points off-site is
                // rejected when the result executes, after this try block, so the catch below does
                // not turn it into a BadRequest.
                if (!string.IsNullOrEmpty(receiveSsoResult.RelayState))
                {
                    return LocalRedirect(receiveSsoResult.RelayState);
                }

                return LocalRedirect("/");
            }
            catch (Exception ex)
            {
                // Type, message and stack trace are logged separately, followed by one level of
                // inner exception. The client receives only the generic failure text.
                Logger.Error("SAML assertion processing failed:");
                Logger.Error("Exception type: " + ex.GetType().FullName);
                Logger.Error("Message: " + ex.Message);
                Logger.Error("Stack trace: " + ex.StackTrace);
                
                if (ex.InnerException != null)
                {
                    Logger.Error("Inner exception:");
                    Logger.Error("Type: " + ex.InnerException.GetType().FullName);
                    Logger.Error("Message: " + ex.InnerException.Message);
                    Logger.Error("Stack trace: " + ex.InnerException.StackTrace);
                }

                return BadRequest(new AppResult<bool, string>(false, "SAML assertion failed."));
            }
        }

        /// <summary>
        /// Checks run in order on the first node only: its "Value" attribute, then the node itself
        /// if it is an XmlAttribute, then its inner text; an element &lt;Group Value="x"/&gt;
        /// therefore yields "x". Data that is not a node sequence yields its ToString. An empty
        /// sequence also falls through to Data.ToString(). Null Data yields null.
        /// </summary>
        private string? ExtractValueFromSamlAttribute(AttributeValue attributeValue)
        {
            // Check if Data is an IEnumerable<XmlNode>
            if (attributeValue.Data is IEnumerable<XmlNode> nodes)
            {
                var firstNode = nodes.FirstOrDefault();
                if (firstNode != null)
                {
                    // Check if the first node is an XmlElement with attributes
                    if (firstNode.Attributes != null && firstNode.Attributes["Value"] != null)
                    {
                        return firstNode.Attributes["Value"].Value;
                    }

                    // Check if the first node is an XmlAttribute
                    if (firstNode is XmlAttribute xmlAttribute)
                    {
                        return xmlAttribute.Value;
                    }

                    // If the node contains simple text, return the text content
                    return firstNode.InnerText;
                }
            }

            // Fallback to returning the string representation of Data
            return attributeValue.Data?.ToString();
        }

        /// <summary>
        /// "name" is required; if it is missing, the lookup throws KeyNotFoundException. Missing
        /// "groups" gives no group SIDs. A repeated group value makes ToDictionary throw ArgumentException.
        /// Either throw ends in Assertion's catch as a BadRequest.
        /// </summary>
        private IUser GetUser(Dictionary<string, object> claims)
        {
            // Parse the user's Domain and Account Name from the claims
            LdapUtility.ParseDomainAndUser(claims["name"] as string, out string accountName, out string domain);

            // Create the IUser instance
            var user = new SamlUser
            {
                Email = (string)claims["name"],
                AccountName = accountName,
                Domain = domain,
                GroupSids = (claims.TryGetValue("groups", out var groups) ? (object[])groups : new object[0]).ToDictionary(x => ((string)x), x => ((string)x))
            };

            // Map optional claims to user properties
            if (claims.TryGetValue("givenname", out var givenName))
            {
                // as string yields null if givenname arrived as several values and was stored as
                // an array.
                user.GivenName = givenName as string;
            }
            else
            {
                // With no given-name claim, the account name parsed from "name" is used instead.
                user.GivenName = accountName;
            }

            if (claims.TryGetValue("surname", out var surName))
            {
                user.SurName = surName as string;
            }
            else
            {
                // Same fallback as the given name: the parsed account name.
                user.SurName = accountName;
            }

            return user;
        }

        /// <summary>
        /// Used to upload the Metadata from an Identity Provider
        /// </summary>
        /// <param name="metadataUrl"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        [HttpPost("metadata")]
        [Authorize(Policy = "AdminOnly")]
        [RequestSizeLimit(2L * 1024 * 1024)]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<IActionResult> PostMetaData([FromForm] string metadataUrl, [FromForm] IFormFile file)
        {
            // Starts as success and is replaced only in the catch. Every handled outcome,
            // including the early error returns, is sent with HTTP 200.
            var message = CreateSuccessMessage();

            try
            {
                // Existing settings are loaded and updated, so fields not set below keep their
                // stored values. A new SamlSettings is used when none is stored.
                var samlSettings = _keyValueManager.GetByKey<SamlSettings>(CurrentUserId(), "saml-settings", false) ?? new SamlSettings();
                var xmlDocument = new XmlDocument();
                // The document's resolver is cleared as well as the reader's, so loading cannot
                // reach external resources through either one.
                xmlDocument.XmlResolver = null;

                // An uploaded file takes precedence; metadataUrl is looked at only when no file is
                // posted.
                if (file != null)
                {
                    // RequestSizeLimit caps the whole request body at 2 MB; this check also caps
                    // the file itself at 1 MB before it is read.
                    if (file.Length > MetadataMaxBytes)
                    {
                        return Ok(CreateErrorMessage($"Metadata document exceeds the {MetadataMaxBytes / 1024} KB limit."));
                    }

                    using var stream = file.OpenReadStream();
                    using var reader = XmlReader.Create(stream, MetadataReaderSettings);
                    xmlDocument.Load(reader);
                }
                else if (metadataUrl.IsNotEmpty())
                {
                    // Only a URL that passes the HTTPS validator is fetched. The validator's own
                    // error text is returned to the caller.
                    if (!OutboundUrlValidator.TryValidateHttpsUrl(metadataUrl, out var validatedUri, out var validationError))
                    {
                        return Ok(CreateErrorMessage(validationError));
                    }

                    // Only the host is logged, not the full URL.
                    Logger.Info($"Fetching SAML metadata from {validatedUri.Host}");

                    // The fetcher gets the same 1 MB cap as uploads, the 15-second timeout, and
                    // the request's abort token.
                    var metadataBytes = await SafeHttpsFetcher.FetchAsync(
                        validatedUri,
                        MetadataMaxBytes,
                        MetadataFetchTimeout,
                        HttpContext.RequestAborted);

                    using var ms = new MemoryStream(metadataBytes);
                    using var reader = XmlReader.Create(ms, MetadataReaderSettings);
                    xmlDocument.Load(reader);
                }
                else
                {
                    // Neither a file nor a URL was given; the reply uses the same text as an
                    // import that finds no identity provider.
                    return Ok(CreateErrorMessage("No Identity Providers found."));
                }

                // The root element is parsed as one entity descriptor. Only the first imported
                // partner identity provider is used, and any others are ignored.
                var entityDescriptor = new EntityDescriptor(xmlDocument.DocumentElement);
                var importConfig = _metadataToConfiguration.Import(entityDescriptor);
                var importPartner = importConfig.PartnerIdentityProviderConfigurations.FirstOrDefault();

                if (importPartner is null)
                {
                    return Ok(CreateErrorMessage("No Identity Providers found."));
                }

                // With no partner certificates, the stored partner thumbprint keeps its previous
                // value.
                if (importPartner!.PartnerCertificates is not null && importPartner!.PartnerCertificates.Any())
                {
                    // Only the first certificate is used. Its base64 text is decoded before it
                    // is passed to the loader, and only its thumbprint is stored.
                    var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(importPartner!.PartnerCertificates!.First().String));
                    // A malformed base64 string or certificate throws here and is reported through
                    // the catch.
                    samlSettings.PartnerCertificateThumbprint = cert.Thumbprint;
                }

                samlSettings.IdpName = importPartner.Name;
                samlSettings.IdpLogoutUrl = importPartner.SingleLogoutServiceUrl;
                samlSettings.IdpSignOnUrl = importPartner.SingleSignOnServiceUrl;
                // The local thumbprint is taken from the certificate manager's current certificate
                // at import time.
                samlSettings.LocalCertificateThumbprint = _certificateManager.CurrentCertificate.Thumbprint;

                // Saved under the same user and key read at the start of this action.
                _keyValueManager.SetByKey<SamlSettings>(CurrentUserId(), "saml-settings", samlSettings);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to import SAML configuration");
                // The exception message is passed back to the caller inside an HTTP 200 response.
                message = CreateErrorMessage($"Failed to import SAML configuration: {e.Message}");
            }

            return Ok(message);
        }

        /// <summary>
        /// Writes the metadata xml to a file
        /// </summary>
        /// <returns></returns>
        [HttpGet("metadata")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> Metadata()
        {
            try
            {
                // An unconfigured setup returns an empty 200 and writes no file.
                if (!_samlConfigurationManager.IsSamlConfigured())
                {
                    return Ok();
                }

                // Only the first configuration is exported. An empty list makes First throw, and
                // the catch turns that into a BadRequest.
                var sp = _samlConfigurationManager.GetSamlConfig().Configurations.First();

                var md = await _samlConfigurationToMetadata.ExportAsync(sp);

                // Write XML to file
                using var writer = new XmlTextWriter("saml-metadata.xml", null) { Formatting = Formatting.Indented };
                // The relative file name resolves against the process's current directory, and
                // each call overwrites the file. A null encoding makes XmlTextWriter write UTF-8.
                md.ToXml().OwnerDocument!.Save(writer);

                // The metadata is written only to the file; the response body is empty.
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to generate metadata", ex);
                return BadRequest("Failed to generate metadata");
            }
        }


        /// <summary>
        /// Returns config as text
        /// </summary>
        /// <returns></returns>
        [HttpGet("debug")]
        [Authorize(Policy = "AdminOnly")]
        public IActionResult Debug()
        {
            // Unlike Metadata, this action neither checks IsSamlConfigured nor catches exceptions,
            // so an empty configuration list makes First throw out of the action.
            var samlConfigs = _samlConfigurationManager.GetSamlConfig();

            var debug = new StringBuilder();
            debug.AppendLine("SAML Configuration:");
            debug.AppendLine($"LocalServiceProvider: {samlConfigs.Configurations.First().LocalServiceProviderConfiguration.Name}");
            debug.AppendLine($"ACS URL: {samlConfigs.Configurations.First().LocalServiceProviderConfiguration.AssertionConsumerServiceUrl}");

            foreach (var idp in samlConfigs.Configurations.First().PartnerIdentityProviderConfigurations)
            {
                debug.AppendLine($"IdP: {idp.Name}");
                debug.AppendLine($"SSO URL: {idp.SingleSignOnServiceUrl}");
                // Reports false when the certificate collection is null as well as when it is
                // empty.
                debug.AppendLine($"Has certs: {idp.PartnerCertificates?.Any() ?? false}");
            }

            // Returned as plain text so the lines are shown as written, not wrapped in an
            // AppResult.
            return Content(debug.ToString(), "text/plain");
        }

    }
}
