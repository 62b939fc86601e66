using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using ProfileUnity.Cloud;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Security;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using AppLogger = ProfileUnity.Sdk.AppLogger;

namespace ProfileUnity.AspNet.AspNetCustomization.MiddleWare
{
    /// <summary>
    /// Outcome of checking a login for client-certificate pre-authentication. Both deny cases log
    /// and challenge; only ValidateAndLogin proceeds to validate the certificate.
    /// </summary>
    public enum ClientCertificatePreAuthDecision
    {
        /// <summary>
        /// This is not a client certificate preauth login attempt. Skip preauth and fall through to normal login flow.
        /// </summary>
        Skip,
        /// <summary>
        /// A certificate was not presented at all. Log the attempt and challenge the client.
        /// </summary>
        DenyMissingCertificate,
        /// <summary>
        /// A certificate WAS presented, but it did not match the configured service account.
        /// Log the attempt and challenge the client.
        /// </summary>
        DenyMissingServiceAccount,
        /// <summary>
        /// A certificate WAS presented AND matched the configured service account.
        /// Asynchronously validate the certificate and login.
        /// </summary>
        ValidateAndLogin
    }
}
