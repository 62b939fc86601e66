/*
 * Manages Azure app registrations stored under the "azure-ad-settings" key-value entry, and calls
 * Microsoft Graph with tokens obtained through MSAL. Registrations are read, paged, added, updated
 * and deleted by loading the whole settings object, changing its list and writing it back under
 * the same key. A Graph call takes its token from the AccessToken property, which uses the Graph
 * Explorer credentials, or from GetAccessToken(clientId), which uses a stored registration. Both
 * token paths share one confidential client that is rebuilt when its tenant or secret calls for
 * it. The Graph and login hosts switch between the public and US Government clouds from the
 * registration's CloudType.
 */
using GARRETEC.Public.Extensions;
using Microsoft.Identity.Client;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace ProfileUnity.Cloud.Azure;

public class AzureCommon : IAzureCommon
{
    private readonly ILogManager _logManager;
    /// <summary>
    /// Built on the first call to GetAccessToken(bool) and reused after that, so it keeps the
    /// client and tenant ids read at that first call.
    /// </summary>
    private IPublicClientApplication _msalClient;
    private readonly IGraphExplorerAuthenticated _graphExplorerAuthenticated;
    private readonly IKeyValueManager _keyValueManager;

    /// <summary>
    /// Cache for the AccessToken property only; GetAccessToken(clientId) never reads or writes it.
    /// </summary>
    private AuthenticationResult _authResult;
    /// <summary>
    /// Shared by AccessToken and GetAccessToken(clientId); either one may replace it, so the
    /// authority it holds reflects whichever ran last.
    /// </summary>
    private IConfidentialClientApplication _confidentialClientApplication;
    /// <summary>
    /// One client for the instance; HasDomain and GetDomains set its default Authorization header,
    /// which stays in place for later requests, while GetGroups sets the header on each request
    /// instead.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// The ".default" scope asks for the permissions already granted to the app registration, as
    /// the client-credentials flow requires.
    /// </summary>
    private readonly string[] _scopes = new[] { "https://graph.microsoft.com/.default" };
    /// <summary>
    /// Used in place of _scopes when a registration's CloudType is UsGov, matching the .us Graph
    /// host.
    /// </summary>
    private readonly string[] _usGovScopes = new[] { "https://graph.microsoft.us/.default" };

    public AzureCommon(ILogManager logManager, IGraphExplorerAuthenticated graphExplorerAuthenticated, IKeyValueManager keyValueManager)
    {
        _logManager = logManager;
        _graphExplorerAuthenticated = graphExplorerAuthenticated;
        _keyValueManager = keyValueManager;
        _httpClient = new HttpClient();
    }


    /// <summary>
    /// Blocks on the Graph domains request and reports whether at least one domain came back; an
    /// empty clientId uses the AccessToken credentials.
    /// </summary>
    public bool HasDomain(string clientId = "")
    {
        var domains = new List<dynamic>();

        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", string.IsNullOrEmpty(clientId) ? AccessToken : GetAccessToken(clientId));

        // The endpoint follows the cloud of the registration; no client id means the public cloud.
        var url = GetGraphUrl(clientId, "domains");
        _logManager.Debug($"Call to Azure Graph API: {url}");

        // The call blocks on .Result rather than awaiting, so this method stays synchronous.
        using var response = _httpClient.GetAsync(url).Result;
        var content = response.Content.ReadAsStringAsync().Result;

        if (response.IsSuccessStatusCode)
        {
            // ParseJson to dynamic means a missing "value" array only fails at run time, when the
            // loop below reads it.
            dynamic results = content.ParseJson<dynamic>();

            foreach (var value in results.value)
            {
                domains.Add(value);
            }
        }
        else
        {
            _logManager.Error($"Bad Request to Azure: {content}");
            // Any non-success status becomes an exception carrying the response body, so callers
            // never see false for a failed request.
            throw new InvalidOperationException($"Bad request to Azure Graph API. {content}");
        }

        return domains.Any();
    }

    /// <summary>
    /// Same request as HasDomain, but returns every domain object from the response's "value" array
    /// instead of a yes/no answer.
    /// </summary>
    public IEnumerable<dynamic> GetDomains(string clientId = "")
    {
        var domains = new List<dynamic>();

        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", string.IsNullOrEmpty(clientId) ? AccessToken : GetAccessToken(clientId));

        var url = GetGraphUrl(clientId, "domains");
        _logManager.Debug($"Call to Azure Graph API: {url}");

        using var response = _httpClient.GetAsync(url).Result;
        var content = response.Content.ReadAsStringAsync().Result;

        if (response.IsSuccessStatusCode)
        {
            dynamic results = content.ParseJson<dynamic>();

            foreach (var value in results.value)
            {
                domains.Add(value);
            }
        }
        else
        {
            _logManager.Error($"Bad Request to Azure: {content}");
            throw new InvalidOperationException($"Bad request to Azure Graph API. {content}");
        }

        return domains;
    }

    /// <summary>
    /// The Graph address of the cloud the registration belongs to. No client id, or a client id
    /// that is not registered, gives the public cloud endpoint.
    /// </summary>
    private string GetGraphUrl(string clientId, string path)
    {
        // A registration is matched by exact, case-sensitive ClientId here, unlike the
        // case-insensitive lookups further down.
        var appRegistration = string.IsNullOrEmpty(clientId) ? null : _keyValueManager.GetByKey<Public.Entities.KeyValueTypes.AzureADSettings>(null, "azure-ad-settings").AppRegistrations.FirstOrDefault(x => x.ClientId == clientId);
        return "https://graph.microsoft." + (appRegistration?.CloudType == AzureEntraCloudType.UsGov ? "us" : "com") + "/v1.0/" + path;
    }

    /// <summary>
    /// Collects every group, following Graph paging; when contains is given, the groups are
    /// narrowed with a displayName search.
    /// </summary>
    public async Task<IEnumerable<dynamic>> GetGroups(string ClientId = "", string contains = "")
    {
        var groups = new List<dynamic>();

        if (contains.IsNotEmpty())
        {
            // For example, contains "sales" becomes ?$search="displayName:sales" appended to the
            // groups path.
            contains = $"?$search=\"displayName:{contains}\"";
        }

        var url = GetGraphUrl(ClientId, "groups" + contains);
        _logManager.Debug($"Call to Azure Graph API: {url}");

        try
        {
            // Each page's NextLink becomes the next url, and the loop ends when a page has none.
            while (url != null)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // A token is fetched for each page, so a long paged read goes back through the
                // token logic once per request.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", string.IsNullOrEmpty(ClientId) ? AccessToken : GetAccessToken(ClientId));
                // Graph needs the ConsistencyLevel: eventual header for $search queries on
                // directory objects such as groups.
                request.Headers.Add("ConsistencyLevel", "eventual");

                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // Case-insensitive names let the camel-case JSON from Graph bind to the Group
                    // and GraphResponse properties.
                    var options = new System.Text.Json.JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                    };

                    var results = System.Text.Json.JsonSerializer.Deserialize<GraphResponse<Group>>(content, options);

                    if (results?.Value != null)
                    {
                        foreach (var value in results.Value)
                        {
                            groups.Add(value);
                        }
                    }
                    url = results?.NextLink;
                }
                else
                {
                    var content = await response.Content.ReadAsStringAsync();
                    _logManager.Error($"Bad Request to Azure: {content}");
                    // This exception is caught just below, so it only ends paging early.
                    throw new InvalidOperationException($"Bad request to Azure Graph API. Status code: {response.StatusCode}");
                }
            }
        }
        catch (Exception e)
        {
            // Every failure, including the status error above, is logged at debug level only, and
            // the groups gathered so far are still returned.
            _logManager.Debug($"Call to Azure Graph API threw an exception: {e.Message}");
        }

        return groups;
    }

    /// <summary>
    /// Delegated-user token via a public client: a silent request against the first cached account,
    /// then an interactive prompt only if interactive is true.
    /// </summary>
    public async Task<AuthenticationResult> GetAccessToken(bool interactive = false)
    {
        _msalClient = _msalClient ?? PublicClientApplicationBuilder.Create(_graphExplorerAuthenticated.ClientId).WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient").WithAuthority(AzureCloudInstance.AzurePublic, _graphExplorerAuthenticated.TenantId).Build();

        AuthenticationResult result;

        try
        {
            _logManager.Info("Starting 'GetAccessToken'...");
            var accounts = await _msalClient.GetAccountsAsync();
            result = await _msalClient.AcquireTokenSilent(_scopes, accounts.FirstOrDefault()).ExecuteAsync();
        }
        catch (MsalUiRequiredException)
        {
            if (interactive)
            {
                _logManager.Info("'GetAccessToken' interactive");
                result = await _msalClient.AcquireTokenInteractive(_scopes).ExecuteAsync();
            }
            else
            {
                // Without interactive consent the caller gets null rather than an exception, so it
                // must check the result.
                result = null;
            }
        }

        _logManager.Info("End 'GetAccessToken'...");

        return result;
    }

    /// <summary>
    /// App-only token for the Graph Explorer credentials, acquired with the client-credentials flow
    /// and cached in _authResult.
    /// </summary>
    public string AccessToken
    {
        get
        {
            // The cached token is reused until its expiry time; only this property stores it, so
            // tokens issued by GetAccessToken(clientId) are never returned here.
            if (_authResult != null && DateTime.UtcNow < _authResult.ExpiresOn)
            {
                return _authResult.AccessToken;
            }

            // CVE-2021-33498 The client secret in the Azure app registration database is encrypted.
            // Decrypt it.  If not encrypted then retain it's value.
            string clientSecret;

            try
            {
                // Each failed attempt falls through to the next: Decrypt(true), then AesDecrypt,
                // then the stored text as it is.
                clientSecret = _graphExplorerAuthenticated.ClientSecret.Decrypt(true);
            }
            catch
            {
                try
                {
                    clientSecret = _graphExplorerAuthenticated.ClientSecret.AesDecrypt();
                }
                catch
                {
                    clientSecret = _graphExplorerAuthenticated.ClientSecret;
                }
            }

            // If the client application doesn't exist or if the client application authority tenant id doesn't match the new tenant id or if the client secret is not empty
            // then Graph has been reconfigured to poll a different Azure Enterprise App and we need to create a new client application to get an access token.
            if (_confidentialClientApplication == null || !_confidentialClientApplication.Authority.TrimEnd('/').EndsWith(_graphExplorerAuthenticated.TenantId) || !string.IsNullOrEmpty(clientSecret))
            {
                _logManager.Info($"Getting token from Graph. ClientSecret received from browser; using unencrypted value");

                var url = $"https://login.microsoftonline.com/{_graphExplorerAuthenticated.TenantId}/v2.0";
                _logManager.Debug($"Getting token from Graph. Url: {url}");

                _confidentialClientApplication = ConfidentialClientApplicationBuilder.Create(_graphExplorerAuthenticated.ClientId).WithAuthority(url, true).WithClientSecret(clientSecret).Build();
            }

            // Blocks on the MSAL call; the result replaces the cache and sets the new expiry
            // checked at the top.
            _authResult = _confidentialClientApplication.AcquireTokenForClient(_scopes).ExecuteAsync().Result;

            return _authResult.AccessToken;
        }
    }

    /// <summary>
    /// App-only token for a stored registration, chosen by ClientId; nothing is cached here, so
    /// each call asks MSAL for a token.
    /// </summary>
    public string GetAccessToken(string clientId)
    {
        // Get the app reg
        var appRegistration = _keyValueManager.GetByKey<Public.Entities.KeyValueTypes.AzureADSettings>(null, "azure-ad-settings").AppRegistrations.FirstOrDefault(x => x.ClientId == clientId);

        // If there's not appRegs, return null
        if (appRegistration == null)
        {
            return null;
        }

        // CVE-2021-33498 The client secret in the Azure app registration database is encrypted.
        // Decrypt it.  If not encrypted then retain it's value.
        string clientSecret;

        try
        {
            clientSecret = appRegistration.ClientSecret.Decrypt(true);
        }
        catch
        {
            try
            {
                clientSecret = appRegistration.ClientSecret.AesDecrypt();
            }
            catch
            {
                clientSecret = appRegistration.ClientSecret;
            }
        }

        // If the client application doesn't exist or if the client application authority tenant id doesn't match the new tenant id or if the client secret is not empty
        // then Graph has been reconfigured to poll a different Azure Enterprise App and we need to create a new client application to get an access token.
        if (_confidentialClientApplication == null || !_confidentialClientApplication.Authority.TrimEnd('/').EndsWith(appRegistration.TenantId) || !string.IsNullOrEmpty(clientSecret))
        {
            _logManager.Info($"Getting token from Graph. ClientSecret received from browser; using unencrypted value");

            var url = $"https://login.microsoftonline.{(appRegistration.CloudType == AzureEntraCloudType.UsGov ? "us" : "com")}/{appRegistration.TenantId}/v2.0";
            _logManager.Debug($"Getting token from Graph. Url: {url}");

            // This overwrites the client AccessToken may have built, so AccessToken rebuilds or
            // reuses it according to its own check on the next refresh.
            _confidentialClientApplication = ConfidentialClientApplicationBuilder.Create(appRegistration.ClientId).WithAuthority(url, true).WithClientSecret(clientSecret).Build();
        }

        return _confidentialClientApplication.AcquireTokenForClient(appRegistration.CloudType == AzureEntraCloudType.UsGov ? _usGovScopes : _scopes).ExecuteAsync().Result.AccessToken;
    }

    /// <summary>
    /// totalCount is the number of stored registrations before any search or paging, so a page can
    /// be shown against the full total.
    /// </summary>
    public IEnumerable<AzureAppRegistration> GetAppRegistrations(out long totalCount, IQueryFilter queryFilter = null, bool mask = false)
    {
        // Get AzureAD settings which contains a list of AzureADAppRegistrations
        var azureAdSettings = _keyValueManager.GetByKey<Public.Entities.KeyValueTypes.AzureADSettings>(null, "azure-ad-settings", mask);

        // If settings do not exist, return null
        if (azureAdSettings == null)
        {
            totalCount = 0;
            return null;
        }

        totalCount = azureAdSettings.AppRegistrations.Count;

        // If a search term was passed that includes a specific ClientId, first filter by that, then return the collection
        if (!string.IsNullOrEmpty(queryFilter?.SearchTerm))
        {
            // A search term matches only a whole ClientId, ignoring case, and skips sorting and
            // paging entirely.
            return azureAdSettings.AppRegistrations.Where(x => x.ClientId.Equals(queryFilter.SearchTerm, StringComparison.OrdinalIgnoreCase));
        }

        return QueryFilterSort(azureAdSettings.AppRegistrations, queryFilter);
    }

    /// <summary>
    /// Returns null both when no settings exist and when the list is empty, which Add, Update and
    /// Delete rely on to tell "nothing stored" apart.
    /// </summary>
    public IEnumerable<AzureAppRegistration> GetAppRegistrations(string clientId = null, bool mask = false)
    {
        // Get AzureAD settings which contains a list of AzureADAppRegistrations
        var azureAdSettings = _keyValueManager.GetByKey<Public.Entities.KeyValueTypes.AzureADSettings>(null, "azure-ad-settings", mask);

        // If settings do not exist, return null
        if (azureAdSettings == null || azureAdSettings.AppRegistrations == null ||
            azureAdSettings.AppRegistrations.Count == 0)
        {
            return null;
        }

        // If a ClientId is passed, return only that registration
        if (!string.IsNullOrEmpty(clientId))
        {
            // The result is a deferred query over the loaded list, so it is evaluated each time a
            // caller enumerates it.
            return azureAdSettings.AppRegistrations.Where(x => x.ClientId.Equals(clientId, StringComparison.OrdinalIgnoreCase));
        }

        // Return the collection of registrations
        return azureAdSettings.AppRegistrations;
    }

    /// <summary>
    /// Sorts by one of four named fields, then cuts one page; a null filter returns the list
    /// unchanged.
    /// </summary>
    private IEnumerable<AzureAppRegistration> QueryFilterSort(IEnumerable<AzureAppRegistration> appRegistrations, IQueryFilter queryFilter)
    {
        // Return the collection of registrations if the queryFilter is null
        if (queryFilter == null)
        {
            return appRegistrations;
        }

        // If a Sort By was passed and has a value, sort by that value
        if (!string.IsNullOrEmpty(queryFilter.SortBy))
        {
            if (string.Equals(queryFilter.SortBy, "TenantName", StringComparison.OrdinalIgnoreCase))
            {
                appRegistrations = appRegistrations.OrderBy(x => x.TenantName);
            }
            else if (string.Equals(queryFilter.SortBy, "TenantId", StringComparison.OrdinalIgnoreCase))
            {

                appRegistrations = appRegistrations.OrderBy(x => x.TenantId);
            }
            else if (string.Equals(queryFilter.SortBy, "ClientId", StringComparison.OrdinalIgnoreCase))
            {

                appRegistrations = appRegistrations.OrderBy(x => x.ClientId);
            }
            else if (string.Equals(queryFilter.SortBy, "ClientSecret", StringComparison.OrdinalIgnoreCase))
            {

                appRegistrations = appRegistrations.OrderBy(x => x.ClientSecret);
            }

            // Any SortOrder other than "asc", including null or empty, reverses the list; an
            // unrecognised SortBy still goes through this reversal of the stored order.
            if (!string.Equals(queryFilter.SortOrder, "asc", StringComparison.OrdinalIgnoreCase))
            {
                appRegistrations = appRegistrations.Reverse();
            }
        }

        // If the ItemsPerPage was passed, take that many of the list
        var count = appRegistrations.Count();
        // ItemsPerPage of zero or less means a single page holding everything.
        var itemsPerPage = queryFilter.ItemsPerPage <= 0 ? count : queryFilter.ItemsPerPage;

        if (count > itemsPerPage)
        {
            // CurrentPage is 1-based; for example 25 registrations, 10 per page and page 3 skips
            // 20 and leaves 5.
            appRegistrations = appRegistrations.Skip(itemsPerPage * (queryFilter.CurrentPage - 1));

            // The Take applies only when more than a page remains: page 1 of 25 keeps 10, page 3
            // keeps its 5 as they are.
            if (appRegistrations.Count() > itemsPerPage)
            {
                appRegistrations = appRegistrations.Take(itemsPerPage);
            }
        }

        return appRegistrations;
    }

    public void AddAppRegistration(AzureAppRegistration appRegistration)
    {
        // Filtering by the new ClientId returns only matching entries, or null when nothing is
        // stored, which is what the duplicate check and the branch below use.
        var appRegistrations = GetAppRegistrations(appRegistration.ClientId);

        if (appRegistrations != null && appRegistrations.Any(x => x.ClientId.Equals(appRegistration.ClientId, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException($"Unable to create duplicate application: ClientId {appRegistration.ClientId} already exists.");
        }

        if (appRegistrations == null)
        {
            // Reached when no settings exist or the list is empty; a fresh settings object holding
            // only this registration is written.
            _keyValueManager.SetByKey(null, "azure-ad-settings", new Public.Entities.KeyValueTypes.AzureADSettings
            {
                AppRegistrations = new List<AzureAppRegistration>
                {
                    appRegistration
                }
            });
        }
        else
        {
            // Settings are read again unmasked so the stored secrets of the other registrations
            // are written back intact.
            var settings = _keyValueManager.GetByKey<Public.Entities.KeyValueTypes.AzureADSettings>(null, "azure-ad-settings");
            settings.AppRegistrations.Add(appRegistration);

            _keyValueManager.SetByKey(null, "azure-ad-settings", settings);
        }
    }

    /// <summary>
    /// Finds stored entries by ClientId, ignoring case, and copies client id, tenant name and cloud
    /// type onto each; the secret is copied only when it is not in masked form.
    /// </summary>
    public void UpdateAppRegistration(AzureAppRegistration appRegistration)
    {
        var appRegistrations = GetAppRegistrations(appRegistration.ClientId);

        if (appRegistration == null || appRegistrations == null || !appRegistrations.Any(x => x.ClientId.Equals(appRegistration.ClientId, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException($"Unable to update application: ClientId {appRegistration.ClientId} not found.");
        }

        // Loaded without masking, so unchanged secrets of other entries are saved as they are.
        var settings = _keyValueManager.GetByKey<Public.Entities.KeyValueTypes.AzureADSettings>(null, "azure-ad-settings");
        var curApp = settings.AppRegistrations.Where(x => x.ClientId.Equals(appRegistration.ClientId, StringComparison.CurrentCultureIgnoreCase));

        foreach (var app in curApp)
        {
            app.ClientId = appRegistration.ClientId;
            app.TenantName = appRegistration.TenantName;
            app.CloudType = appRegistration.CloudType;
            // A secret sent back in its masked form means no change, so the stored secret is kept.
            if (!IsMasked(appRegistration.ClientSecret))
            {
                app.ClientSecret = appRegistration.ClientSecret;
            }
        }

        _keyValueManager.SetByKey(null, "azure-ad-settings", settings);
    }

    /// <summary>
    /// For example, "abc" followed by the asterisk run counts as masked, while a string where the
    /// run starts elsewhere, or has no run, does not.
    /// </summary>
    private static bool IsMasked(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length <= 1)
        {
            return false;
        }

        return s.IndexOf("******************", StringComparison.Ordinal) == 3;
    }

    /// <summary>
    /// Removes every stored entry whose ClientId matches ignoring case, and throws if none exists.
    /// </summary>
    public void DeleteAppRegistration(string clientId)
    {
        var appRegistrations = GetAppRegistrations(clientId);

        if (appRegistrations == null || !appRegistrations.Any())
        {
            throw new ArgumentException($"Unable to delete application: ClientId {clientId} was not found in the database.");
        }

        var settings = _keyValueManager.GetByKey<Public.Entities.KeyValueTypes.AzureADSettings>(null, "azure-ad-settings");
        // The list is rebuilt without the matches and the whole settings object is written back.
        settings.AppRegistrations = settings.AppRegistrations.Where(x => !x.ClientId.Equals(clientId, StringComparison.CurrentCultureIgnoreCase)).ToList();

        _keyValueManager.SetByKey(null, "azure-ad-settings", settings);
    }
}
