/*
 * Makes the app attach packages tied to one Azure host pool match the network MSIX images the
 * configurations list. Sync gets a token from the stored app registration and asks the host pool's
 * import endpoint to read each visible image. Each package it returns is stored in the resource
 * group, referencing this host pool alone, and its alias is recorded. The group's packages are
 * then listed, and those that reference this host pool but were not stored in this run are
 * deleted. Any failing request throws, so the deletions run only after every image has been
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;

namespace ProfileUnity.Cloud.Azure;

/// <summary>
/// Makes the app attach packages of one host pool match the images the configurations register from the network
/// (MSIX apps with the Network action): Azure reads each image's package details from its share, the packages are
/// stored in the host pool's resource group with the host pool as their reference, and the host pool's packages
/// whose image no configuration names any more are deleted. An image the CIFS credentials cannot see on its share
/// is left out.
/// </summary>
public class AzureAppAttach(ILogManager logManager, IAzureCommon azureCommon, IConfigurationManager configurationManager, IImpersonationFactory impersonationFactory) : IAzureAppAttach
{
    /// <summary>
    /// Management API version sent with every request in this class.
    /// </summary>
    private const string ApiVersion = "2024-04-03";
    private const string Scope = "https://management.azure.com/.default";

    public void Sync(string clientId, string subscriptionId, string resourceGroupName, string hostPoolName, string location, IWindowsCredentials credentialsForCifs)
    {
        // Only the first registration returned for the client id is used; no registration, or a
        // null result, throws ArgumentException.
        var appRegistration = azureCommon.GetAppRegistrations(clientId)?.FirstOrDefault()
            ?? throw new ArgumentException("Unable to sync app attach packages for missing clientId '" + clientId + "'");
        // The stored client secret is decrypted only to request a token scoped to the management
        // endpoint.
        var accessToken = AzureResource.AquireAccessToken(appRegistration.ClientId, appRegistration.TenantId, AzureResource.DecryptClientSecret(appRegistration.ClientSecret), [Scope], logManager);

        // The host pool id is left unescaped because it is written into packages and compared with
        // their references, while the URL parts below are escaped.
        var hostPoolId = $"/subscriptions/{subscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.DesktopVirtualization/hostPools/{hostPoolName}";
        var providerUrl = "https://management.azure.com" +
            "/subscriptions/" + Uri.EscapeDataString(subscriptionId) +
            "/resourceGroups/" + Uri.EscapeDataString(resourceGroupName) +
            "/providers/Microsoft.DesktopVirtualization";

        // Aliases of the packages stored in this run, compared ignoring case; the clean-up below
        // never deletes any of them.
        var synced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var imagePath in ImagePaths(credentialsForCifs))
        {
            var json = Post(providerUrl + "/hostPools/" + Uri.EscapeDataString(hostPoolName) + "/importAppAttachPackageInfo?api-version=" + ApiVersion,
                accessToken, new { path = imagePath, packageArchitecture = "ALL" }, out var code);
            Check(code, json, $"Unable to read the app attach image '{imagePath}'");

            // One image can yield several packages, and each is stored under its package alias.
            foreach (var package in JsonConvert.DeserializeObject<AzureResult<AzureAppAttachPackage>>(json).Value)
            {
                // The import reply is changed before it is stored: the location is set, SystemData
                // is cleared, and the host pool references are replaced by this host pool alone,
                // which detaches the package from any other host pool.
                var name = package.Properties.Image.PackageAlias;
                package.Location = location;
                package.SystemData = null;
                package.Properties.HostPoolReferences = [hostPoolId];
                // The PUT creates the package or overwrites the one with the same name.
                json = AzureResource.Put(providerUrl + "/appAttachPackages/" + Uri.EscapeDataString(name) + "?api-version=" + ApiVersion, accessToken, package, out code, logManager);
                Check(code, json, $"Unable to store the app attach package '{name}'");
                synced.Add(name);
            }
        }

        // Lists every package in the resource group, not only this host pool's, which is why the
        // filter below is needed.
        var list = AzureResource.Get(providerUrl + "/appAttachPackages?api-version=" + ApiVersion, accessToken, out var listCode, logManager);
        Check(listCode, list, $"Unable to list the app attach packages of resource group '{resourceGroupName}'");
        // A reply without a value array counts as an empty list.
        foreach (var existing in JObject.Parse(list)["value"] ?? new JArray())
        {
            var name = (string)existing["name"];
            var hostPools = existing["properties"]?["hostPoolReferences"]?.Select(r => (string)r) ?? [];
            // Example: with packages A (stored now), B (referencing another host pool only) and C
            // (referencing this host pool but produced by no image in this run), A and B are kept
            // and C is deleted.
            if (synced.Contains(name) || !hostPools.Any(r => string.Equals(r, hostPoolId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var json = AzureResource.Delete(providerUrl + "/appAttachPackages/" + Uri.EscapeDataString(name) + "?api-version=" + ApiVersion, accessToken, out var code, logManager);
            Check(code, json, $"Unable to delete the app attach package '{name}'");
        }
    }

    /// <summary>
    /// The images the configurations register from the network that the CIFS credentials can see.
    /// </summary>
    private IEnumerable<string> ImagePaths(IWindowsCredentials credentialsForCifs)
    {
        // Paths differing only in case count as one image; apps with an empty path or a
        // non-Network action are skipped.
        var paths = configurationManager.GetAll(null)
            .SelectMany(c => c.MsixApps)
            .Where(m => m.Action == MsixActionType.Network && !string.IsNullOrEmpty(m.Path))
            .Select(m => m.Path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var visible = new List<string>();
        // File.Exists runs under the CIFS identity, so visibility depends on that account's
        // rights, not on the service's own.
        using (var impersonator = impersonationFactory.Create(credentialsForCifs))
        {
            // File.Exists gives false instead of throwing for a missing file, a denied share or an
            // unreachable server, so each of these leaves the image out.
            impersonator.Impersonate(_ => visible.AddRange(paths.Where(File.Exists)));
        }

        // Only the images that failed the check are warned about, each one once.
        foreach (var path in paths.Except(visible))
        {
            logManager.Warn($"App attach image '{path}' was not found on its share and is left out.");
        }

        return visible;
    }

    /// <summary>
    /// Logs the status and the reply, then throws a plain Exception naming the step and the status;
    /// nothing is retried.
    /// </summary>
    private void Check(HttpStatusCode code, string json, string message)
    {
        if (!AzureResource.IsSuccessStatusCode(code))
        {
            logManager.Error(code.ToString());
            logManager.Error(AzureResource.TryPrettyJson(json));
            throw new Exception($"{message}, status code '{code}'");
        }
    }

    private string Post<T>(string url, string accessToken, T data, out HttpStatusCode statusCode)
    {
        logManager.Debug("POST " + url);

        using var httpClient = new HttpClient();
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        // The response is not checked here: the status goes back through the out parameter and the
        // body is returned even on failure, so Check decides.
        var response = httpClient.PostAsync(url, new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")).Result;
        statusCode = response.StatusCode;

        return response.Content.ReadAsStringAsync().Result;
    }
}
