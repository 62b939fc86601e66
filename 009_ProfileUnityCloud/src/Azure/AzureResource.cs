/*
 * Reads Azure Resource Manager data (subscriptions, resource groups, Desktop Virtualization host
 * pools and locations) on behalf of a stored app registration. Each public method takes the same
 * path: it looks up registrations for the client id, decrypts the client secret, gets a
 * client-credentials token for the management scope, and then calls a private URL-building helper.
 * That helper sends a GET through the shared static Get and deserializes the JSON. Back in the
 * public method, a non-2xx status is logged and thrown. Single-item lookups first turn 404 into
 * null. The static Get, Put, Delete, token and secret helpers are internal so other types in the
 * assembly can share them.
 */
using GARRETEC.Public.Extensions;

using Microsoft.Identity.Client;

using Newtonsoft.Json;

using System;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Cloud.Azure;

using EncryptionExtensions = ProfileUnity.Public.Extensions.SecurityExtensions;

namespace ProfileUnity.Cloud.Azure;

/// <summary>
/// Matches ARM list responses, whose items sit under a "value" array. Newtonsoft binds that array
/// to Value by case-insensitive name matching. When the body has no such array, Value stays null.
/// </summary>
internal class AzureResult<T>
{
    public List<T> Value { get; set; }
}


public class AzureResource(ILogManager logManager, IAzureCommon azureCommon) : IAzureResource
{
    /// <summary>
    /// Every ARM call in this class sends this api-version except host pools, which send
    /// AzureApiVersionJustForHostPoolsSoFar.
    /// </summary>
    private const string AzureApiVersionRegular = "2021-04-01";

    private readonly ILogManager _logManager = logManager;
    private readonly IAzureCommon _azureCommon = azureCommon;

    /// <summary>
    /// The ".default" scope asks for whatever application permissions the registration already
    /// holds on the management endpoint.
    /// </summary>
    private const string Scope = "https://management.azure.com/.default";
    private const string AzureApiVersionJustForHostPoolsSoFar = "2021-07-12";

    /// <summary>
    /// No token is cached in this class, so every call builds a fresh confidential client and
    /// acquires a new token before it sends the single request.
    /// </summary>
    public IEnumerable<AzureSubscription> GetSubscriptions(string clientId)
    {
        var appRegistrations = _azureCommon.GetAppRegistrations(clientId);
        // The argument check fails when no returned registration has this client id, compared
        // case-insensitively under the current culture, and also when the lookup returns null.
        if (appRegistrations == null || !appRegistrations.Any(x => x.ClientId.Equals(clientId, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException("Unable to get subscriptions for missing clientId '" + clientId + "'");
        }

        // The credentials come from the first registration in the returned list.
        var appRegistration = appRegistrations.First();
        var accessToken = AquireAccessToken(appRegistration.ClientId, appRegistration.TenantId, DecryptClientSecret(appRegistration.ClientSecret), [Scope], _logManager);
        // The private overload reports the HTTP status through code. A 404 here counts as failure
        // and throws, unlike the single-item lookups.
        var subscriptions = GetSubscriptions(AzureApiVersionRegular, accessToken, out var json, out var code);
        if (!IsSuccessStatusCode(code))
        {
            _logManager.Error(code.ToString());
            _logManager.Error(TryPrettyJson(json));
            throw new Exception($"Unable to get subscriptions for clientId '{clientId}', status code '{code}'");
        }

        return subscriptions;
    }

    /// <summary>
    /// Returns null when ARM answers 404 for the subscription. Any other non-2xx status is logged
    /// and thrown.
    /// </summary>
    public AzureSubscription GetSubscription(string clientId, string subscriptionId)
    {
        var appRegistrations = _azureCommon.GetAppRegistrations(clientId);
        if (appRegistrations == null || !appRegistrations.Any(x => x.ClientId.Equals(clientId, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException("Unable to get subscription for missing clientId '" + clientId + "'");
        }

        var appRegistration = appRegistrations.First();
        var accessToken = AquireAccessToken(appRegistration.ClientId, appRegistration.TenantId, DecryptClientSecret(appRegistration.ClientSecret), [Scope], _logManager);
        var subscription = GetSubscription(subscriptionId, AzureApiVersionRegular, accessToken, out var json, out var code);
        // This check must come before the success check, because 404 is outside 200–299 and would
        // otherwise throw.
        if (code == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!IsSuccessStatusCode(code))
        {
            _logManager.Error(code.ToString());
            _logManager.Error(TryPrettyJson(json));
            throw new Exception($"Unable to get subscription for clientId '{clientId}' subscriptionId '{subscriptionId}', status code '{code}'");
        }

        return subscription;
    }

    /// <summary>
    /// No $filter or $top is sent, so the helper leaves both out of the query.
    /// </summary>
    public IEnumerable<AzureResourceGroup> GetResourceGroups(string clientId, string subscriptionId)
    {
        var appRegistrations = _azureCommon.GetAppRegistrations(clientId);
        if (appRegistrations == null || !appRegistrations.Any(x => x.ClientId.Equals(clientId, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException("Unable to get resource groups for missing clientId '" + clientId + "'");
        }

        var appRegistration = appRegistrations.First();
        var accessToken = AquireAccessToken(appRegistration.ClientId, appRegistration.TenantId, DecryptClientSecret(appRegistration.ClientSecret), [Scope], _logManager);
        var resourceGroups = GetResourceGroups(subscriptionId, null, null, AzureApiVersionRegular, accessToken, out var json, out var code);
        if (!IsSuccessStatusCode(code))
        {
            _logManager.Error(code.ToString());
            _logManager.Error(TryPrettyJson(json));
            throw new Exception($"Unable to get resource groups for clientId '{clientId}' subscriptionId '{subscriptionId}', status code '{code}'");
        }

        return resourceGroups;
    }

    /// <summary>
    /// Follows GetSubscription: null on 404, an exception on any other failure.
    /// </summary>
    public AzureResourceGroup GetResourceGroup(string clientId, string subscriptionId, string resourceGroupName)
    {
        var appRegistrations = _azureCommon.GetAppRegistrations(clientId);
        if (appRegistrations == null || !appRegistrations.Any(x => x.ClientId.Equals(clientId, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException("Unable to get resource group for missing clientId '" + clientId + "'");
        }

        var appRegistration = appRegistrations.First();
        var accessToken = AquireAccessToken(appRegistration.ClientId, appRegistration.TenantId, DecryptClientSecret(appRegistration.ClientSecret), [Scope], _logManager);
        var resourceGroup = GetResourceGroup(subscriptionId, resourceGroupName, AzureApiVersionRegular, accessToken, out var json, out var code);
        if (code == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!IsSuccessStatusCode(code))
        {
            _logManager.Error(code.ToString());
            _logManager.Error(TryPrettyJson(json));
            throw new Exception($"Unable to get resource group for clientId '{clientId}' subscriptionId '{subscriptionId}' resourceGroupName '{resourceGroupName}', status code '{code}'");
        }

        return resourceGroup;
    }

    public IEnumerable<AzureHostPool> GetHostPools(string clientId, string subscriptionId, string resourceGroupName)
    {
        var appRegistrations = _azureCommon.GetAppRegistrations(clientId);
        if (appRegistrations == null || !appRegistrations.Any(x => x.ClientId.Equals(clientId, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException("Unable to get host pools for missing clientId '" + clientId + "'");
        }

        var appRegistration = appRegistrations.First();
        var accessToken = AquireAccessToken(appRegistration.ClientId, appRegistration.TenantId, DecryptClientSecret(appRegistration.ClientSecret), [Scope], _logManager);
        // Host pools are the one resource queried with the newer api-version.
        var hostPools = GetHostPools(subscriptionId, resourceGroupName, AzureApiVersionJustForHostPoolsSoFar, accessToken, out var json, out var code);
        if (!IsSuccessStatusCode(code))
        {
            _logManager.Error(code.ToString());
            _logManager.Error(TryPrettyJson(json));
            throw new Exception($"Unable to get host pools for clientId '{clientId}' subscriptionId '{subscriptionId}' resourceGroupName '{resourceGroupName}', status code '{code}'");
        }

        return hostPools;
    }

    public IEnumerable<AzureLocation> GetLocations(string clientId, string subscriptionId)
    {
        var appRegistrations = _azureCommon.GetAppRegistrations(clientId);
        if (appRegistrations == null || !appRegistrations.Any(x => x.ClientId.Equals(clientId, StringComparison.CurrentCultureIgnoreCase)))
        {
            throw new ArgumentException("Unable to get locations for missing clientId '" + clientId + "'");
        }

        var appRegistration = appRegistrations.First();
        var accessToken = AquireAccessToken(appRegistration.ClientId, appRegistration.TenantId, DecryptClientSecret(appRegistration.ClientSecret), [Scope], _logManager);
        // With false, the helper leaves out the includeExtendedLocations parameter.
        var locations = GetLocations(subscriptionId, false, AzureApiVersionRegular, accessToken, out var json, out var code);
        if (!IsSuccessStatusCode(code))
        {
            _logManager.Error(code.ToString());
            _logManager.Error(TryPrettyJson(json));
            throw new Exception($"Unable to get locations for clientId '{clientId}' subscriptionId '{subscriptionId}', status code '{code}'");
        }

        return locations;
    }

    /// <summary>
    /// Fetches every location and picks the first whose Name equals locationName, ignoring case. It
    /// returns null when nothing matches. It also returns null when a successful response carried
    /// no "value" list. Failures throw from GetLocations before the filter runs.
    /// </summary>
    public AzureLocation GetLocation(string clientId, string subscriptionId, string locationName)
    {
        var locations = GetLocations(clientId, subscriptionId);
        return locations?.Where(x => x.Name.Equals(locationName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
    }

    /// <summary>
    /// Runs the MSAL client-credentials flow synchronously and returns only the raw bearer token
    /// string. Any failure is logged and then rethrown, wrapped with the client id, tenant id,
    /// exception type and message.
    /// </summary>
    internal static string AquireAccessToken(string clientId, string tenantId, string clientSecret, string[] scopes, ILogManager logManager)
    {
        try
        {
            var app = ConfidentialClientApplicationBuilder.Create(clientId)
                .WithTenantId(tenantId)
                .WithClientSecret(clientSecret)
                .Build();

            var authentication = app.AcquireTokenForClient(scopes);
            var result = authentication.ExecuteAsync();

            // Blocking on Result rethrows task faults as AggregateException, so the wrapped
            // message may name that type rather than the inner MSAL error.
            return result.Result.AccessToken;
        }
        catch (Exception e)
        {
            logManager.Error(e);
            throw new Exception($"unable to aquire access token for clientId '{clientId}' tenantId '{tenantId}', '{e.GetType().Name}' '{e.Message}'", e);
        }
    }

    /// <summary>
    /// Lists all subscriptions the token can see. It returns null on a non-2xx status and leaves
    /// the body and status in the out parameters for the caller to log.
    /// </summary>
    private List<AzureSubscription> GetSubscriptions(string apiVersion, string accessToken, out string json, out HttpStatusCode statusCode)
    {
        var url = "https://management.azure.com" +
            "/subscriptions/" +
            "?api-version=" + Uri.EscapeDataString(apiVersion);

        json = Get(url, accessToken, out statusCode, _logManager);
        if (!IsSuccessStatusCode(statusCode))
        {
            return null;
        }

        // Unwraps the ARM list envelope, so an empty "value" array yields an empty list.
        return JsonConvert.DeserializeObject<AzureResult<AzureSubscription>>(json).Value;
    }

    private AzureSubscription GetSubscription(string subscriptionId, string apiVersion, string accessToken, out string json, out HttpStatusCode statusCode)
    {
        var url = "https://management.azure.com" +
            "/subscriptions/" + Uri.EscapeDataString(subscriptionId) +
            "?api-version=" + Uri.EscapeDataString(apiVersion);

        json = Get(url, accessToken, out statusCode, _logManager);
        if (!IsSuccessStatusCode(statusCode))
        {
            return null;
        }

        return JsonConvert.DeserializeObject<AzureSubscription>(json);
    }

    /// <summary>
    /// Builds the resource group list URL. filter and top are appended as given, without escaping,
    /// so callers must pass text already valid in a query string.
    /// </summary>
    private List<AzureResourceGroup> GetResourceGroups(string subscriptionId, string filter, string top, string apiVersion, string accessToken, out string json, out HttpStatusCode statusCode)
    {
        var builder = new StringBuilder();
        builder.Append("https://management.azure.com");
        builder.Append("/subscriptions/" + Uri.EscapeDataString(subscriptionId));
        builder.Append("/resourcegroups/");
        builder.Append("?api-version=" + Uri.EscapeDataString(apiVersion));
        // An empty or null filter adds nothing. For example, filter "tagName eq 'x'" becomes
        // "&$filter=tagName eq 'x'" after the api-version.
        if (!string.IsNullOrEmpty(filter))
        {
            builder.Append("&$filter=");
            builder.Append(filter);
        }
        if (!string.IsNullOrEmpty(top))
        {
            builder.Append("&$top=");
            builder.Append(top);
        }

        var url = builder.ToString();
        json = Get(url, accessToken, out statusCode, _logManager);
        if (!IsSuccessStatusCode(statusCode))
        {
            return null;
        }

        return JsonConvert.DeserializeObject<AzureResult<AzureResourceGroup>>(json).Value;
    }

    /// <summary>
    /// Public, unlike the other URL helpers, so a caller holding its own token can fetch one group
    /// and inspect the raw json and status.
    /// </summary>
    public AzureResourceGroup GetResourceGroup(string subscriptionId, string resourceGroupName, string apiVersion, string accessToken, out string json, out HttpStatusCode statusCode)
    {
        var url = "https://management.azure.com" +
            "/subscriptions/" + Uri.EscapeDataString(subscriptionId) +
            "/resourcegroups/" + Uri.EscapeDataString(resourceGroupName) +
            "?api-version=" + Uri.EscapeDataString(apiVersion);

        json = Get(url, accessToken, out statusCode, _logManager);
        if (!IsSuccessStatusCode(statusCode))
        {
            return null;
        }

        return JsonConvert.DeserializeObject<AzureResourceGroup>(json);
    }

    /// <summary>
    /// Host pools are scoped to one resource group under the Microsoft.DesktopVirtualization
    /// provider path.
    /// </summary>
    private List<AzureHostPool> GetHostPools(string subscriptionId, string resourceGroupName, string apiVersion, string accessToken, out string json, out HttpStatusCode statusCode)
    {
        var url = "https://management.azure.com" +
            "/subscriptions/" + Uri.EscapeDataString(subscriptionId) +
            "/resourceGroups/" + Uri.EscapeDataString(resourceGroupName) +
            "/providers/Microsoft.DesktopVirtualization/hostPools" +
            "?api-version=" + Uri.EscapeDataString(apiVersion);

        json = Get(url, accessToken, out statusCode, _logManager);
        if (!IsSuccessStatusCode(statusCode))
        {
            return null;
        }

        return JsonConvert.DeserializeObject<AzureResult<AzureHostPool>>(json).Value;
    }

    private List<AzureLocation> GetLocations(string subscriptionId, bool includeExtendedLocations, string apiVersion, string accessToken, out string json, out HttpStatusCode statusCode)
    {
        var builder = new StringBuilder();
        builder.Append("https://management.azure.com");
        builder.Append("/subscriptions/" + Uri.EscapeDataString(subscriptionId));
        builder.Append("/locations/");
        builder.Append("?api-version=" + Uri.EscapeDataString(apiVersion));
        // The parameter is added only when true. StringBuilder.Append(bool) writes "True", giving
        // "&includeExtendedLocations=True".
        if (includeExtendedLocations)
        {
            builder.Append("&includeExtendedLocations=");
            builder.Append(includeExtendedLocations);
        }

        var url = builder.ToString();
        json = Get(url, accessToken, out statusCode, _logManager);
        if (!IsSuccessStatusCode(statusCode))
        {
            return null;
        }

        return JsonConvert.DeserializeObject<AzureResult<AzureLocation>>(json).Value;
    }

    /// <summary>
    /// Sends an authenticated GET and returns the body only for 2xx. For 404 and every other status
    /// it returns null. The real status always comes back through statusCode, so callers tell the
    /// cases apart by status, not by the return value.
    /// </summary>
    internal static string Get(string url, string accessToken, out HttpStatusCode statusCode, ILogManager logManager)
    {
        logManager.Debug("GET " + url);

        var httpClient = new System.Net.Http.HttpClient()
        {
            DefaultRequestHeaders =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", accessToken)
            }
        };
        var response = httpClient.GetAsync(url).Result;
        var resultString = response.Content.ReadAsStringAsync().Result;
        statusCode = response.StatusCode;

        logManager.Debug($"statusCode : {statusCode}");
        if (response.IsSuccessStatusCode)
        {
            return resultString;
        }
        // A 404 returns without the body being logged, since single-item lookups treat it as a
        // normal "not found".
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        // Logs at most 500 characters of the error body, followed by "...". A 1200-character body
        // logs its first 500 characters; a 40-character body logs all 40 plus "...".
        logManager.Debug("resultString : " + resultString.Substring(0, (resultString.Length >= 500 ? 500 : resultString.Length)) + "...");

        return null;
    }

    /// <summary>
    /// Unlike Get, returns the response body whatever the status. The caller must check statusCode
    /// itself.
    /// </summary>
    internal static string Delete(string url, string accessToken, out HttpStatusCode statusCode, ILogManager logManager)
    {
        logManager.Debug("DELETE " + url);

        var httpClient = new System.Net.Http.HttpClient()
        {
            DefaultRequestHeaders =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", accessToken)
            }
        };
        var response = httpClient.DeleteAsync(url).Result;
        var resultString = response.Content.ReadAsStringAsync().Result;
        statusCode = response.StatusCode;

        return resultString;
    }

    /// <summary>
    /// Serializes data with Newtonsoft and PUTs it as UTF-8 JSON, logging the indented payload at
    /// debug level first. Like Delete, it returns the body for any status and reports the status
    /// through statusCode.
    /// </summary>
    internal static string Put<T>(string url, string accessToken, T data, out HttpStatusCode statusCode, ILogManager logManager)
    {
        logManager.Debug("PUT " + url);

        var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        string inputJson = JsonConvert.SerializeObject(data);
        logManager.Debug("input json :");
        logManager.Debug(TryPrettyJson(inputJson));
        logManager.Debug("");
        HttpContent httpContent = new StringContent(inputJson, Encoding.UTF8, "application/json");
        HttpResponseMessage response = httpClient.PutAsync(url, httpContent).Result;
        string resultString = response.Content.ReadAsStringAsync().Result;
        statusCode = response.StatusCode;

        return resultString;
    }

    /// <summary>
    /// Tries two decryption schemes in turn and falls back to the input itself. This lets stored
    /// secrets in either encrypted form, or in plain text, reach MSAL. Any exception from a step
    /// simply moves on to the next step.
    /// </summary>
    internal static string DecryptClientSecret(string input)
    {
        try
        {
            return EncryptionExtensions.Decrypt(input, true);
        }
        catch
        {
            try
            {
                return input.AesDecrypt();
            }
            catch
            {
                return input;
            };
        };
    }

    /// <summary>
    /// Treats every code from 200 through 299 as success. For example, 204 is success, while 302
    /// and 404 are not.
    /// </summary>
    internal static bool IsSuccessStatusCode(HttpStatusCode statusCode)
    {
        int statusCodeAsInt = (int)statusCode;
        return statusCodeAsInt >= 200 && statusCodeAsInt <= 299;
    }

    /// <summary>
    /// Re-serializes JSON with indentation for logging. Input that Newtonsoft cannot parse comes
    /// back unchanged, so logging never throws here.
    /// </summary>
    internal static string TryPrettyJson(string unPrettyJson)
    {
        try
        {
            var jsonObj = JsonConvert.DeserializeObject(unPrettyJson);
            string prettyJson = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
            return prettyJson;
        }
        catch
        {
            return unPrettyJson;
        }
    }
}
