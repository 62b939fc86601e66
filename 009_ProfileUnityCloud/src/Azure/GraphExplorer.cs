/*
 * Holds Microsoft Graph app credentials and lends out Graph GET and POST helpers that carry a
 * client-credentials bearer token. WithSettings fills the credential builder and clears the cached
 * MSAL client and token. The next AccessToken read rebuilds the client from the new values and
 * caches the token until it nears expiry. Get builds a new helper on each access, while Post is
 * built once and reused.
 */
using System;

using GARRETEC.Public.Extensions;

using Microsoft.Identity.Client;

using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Cloud.Azure;

using StringExtension = ProfileUnity.Public.Extensions.StringExtensions;

namespace ProfileUnity.Cloud.Azure;

public class GraphExplorer : IGraphExplorer
{
    private readonly AzureAppRegistration _settingsBuilder = new();
    private AuthenticationResult _authResult;
    private IGraphPost _poster;
    private IConfidentialClientApplication _app;

    public GraphExplorer(ILogManager logManager)
    {
        LogManager = logManager;
    }

    #region Private Properties

    private ILogManager LogManager { get; }

    #endregion

    #region Public Properties

    /// <summary>
    /// Created on each use with the current token, so it follows WithSettings and token renewal.
    /// </summary>
    public IGraphGet Get => new Get(LogManager, AccessToken);

    /// <summary>
    /// True only when all four credential values are non-empty. When tenantName is null,
    /// WithSettings stores the tenant id as the name, so three values are enough.
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            return
                StringExtension.IsNotEmpty(_settingsBuilder.ClientId) &&
                StringExtension.IsNotEmpty(_settingsBuilder.ClientSecret) &&
                StringExtension.IsNotEmpty(_settingsBuilder.TenantId) &&
                StringExtension.IsNotEmpty(_settingsBuilder.TenantName);
        }
    }

    /// <summary>
    /// Created on first access with the token valid at that moment, then reused for later calls.
    /// </summary>
    public IGraphPost Post => _poster ??= new Post(LogManager, AccessToken);

    /// <summary>
    /// Checks that the credentials are all supplied or all left out. For example, a secret with an
    /// empty client id throws. Passing all empty values clears the configuration, after which
    /// IsConfigured is false.
    /// </summary>
    public void WithSettings(string tenantName, string tenantId, string clientId, string clientSecret)
    {
        if (StringExtension.IsEmpty(clientId))
        {
            if (!StringExtension.IsEmpty(clientSecret) || !StringExtension.IsEmpty(tenantId))
                throw new ArgumentException("ClientId not provided.");
        }

        if (StringExtension.IsEmpty(clientSecret))
        {
            if (!StringExtension.IsEmpty(clientId) || !StringExtension.IsEmpty(tenantId) || !StringExtension.IsEmpty(tenantName))
                throw new ArgumentException("ClientSecret not provided.");
        }

        if (StringExtension.IsEmpty(tenantId))
        {
            if (!StringExtension.IsEmpty(clientId) || !StringExtension.IsEmpty(clientSecret) || !StringExtension.IsEmpty(tenantName))
                throw new ArgumentException("TenantId not provided.");
        }

        _settingsBuilder.WithTenantName(tenantName ?? tenantId);
        _settingsBuilder.WithTenantId(tenantId);
        _settingsBuilder.WithClientId(clientId);
        _settingsBuilder.WithClientSecret(clientSecret);

        // Clearing both caches makes the next token request use the new tenant, client id and
        // secret.
        _authResult = null;
        _app = null;
    }

    public string ClientId => _settingsBuilder.ClientId;

    public string TenantId => _settingsBuilder.TenantId;

    public string TenantName => _settingsBuilder.TenantName;

    #endregion

    #region Private Properties

    /// <summary>
    /// Reuses the cached token only while its expiry is at least 30 minutes away. With expiry 45
    /// minutes off it is reused; with 20 minutes off a new token is fetched. The MSAL client is
    /// built once and kept for later renewals.
    /// </summary>
    private string AccessToken
    {
        get
        {
            var nowish = DateTime.Now.Add(TimeSpan.FromMinutes(30));
            if (_authResult != null && nowish <= _authResult.ExpiresOn)
            {
                return _authResult.AccessToken;
            }

            _app ??= ConfidentialClientApplicationBuilder
                .Create(_settingsBuilder.ClientId)
                .WithTenantId(_settingsBuilder.TenantId)
                .WithClientSecret(_settingsBuilder.ClientSecret)
                .Build();

            string[] scopes = ["https://graph.microsoft.com/.default"];
            _authResult = _app.AcquireTokenForClient(scopes).ExecuteAsync().Result;
            return _authResult.AccessToken;
        }
    }

    #endregion
}
