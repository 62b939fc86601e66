/*
 * Reads from the Microsoft Graph v1.0 REST API with a bearer token given at construction. Groups
 * lists groups page by page, optionally narrowed by a display-name search, and collects every item
 * into one list. Me fetches the signed-in user's profile and blocks synchronously on the request.
 * Both share the instance's one HttpClient and parse bodies with ParseJson; failures are raised
 * rather than returned.
 */
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Logger;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ProfileUnity.Cloud.Azure
{
  public class Get : IGraphGet
  {
    private readonly HttpClient _httpClient;

    public Get(ILogManager logManager, string token)
    {
      LogManager = logManager;
      AccessToken = token;
      _httpClient = new HttpClient();
    }

    private ILogManager LogManager { get; }
    private string AccessToken { get; }

    public async Task<IList<object>> Groups(string contains)
    {
      List<object> groups = [];
      if (contains.IsNotEmpty())
      {
        // A filter such as sales becomes ?$search="displayName:sales", appended to the groups URL;
        // an empty filter lists all groups.
        contains = $"?$search=\"displayName:{contains}\"";
      }
      string? url = $"https://graph.microsoft.com/v1.0/groups{contains}";
      // Each pass fetches one page; EnsureSuccessStatusCode throws HttpRequestException on a
      // failed status after the body is read.
      while (url != null)
      {
        LogManager.Debug($"Call to Azure Graph API: {url}");
        using (var request = new HttpRequestMessage(HttpMethod.Get, url))
        {
          request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
          request.Headers.Add("ConsistencyLevel", "eventual"); // required when using $search in graph api
          HttpResponseMessage response = await _httpClient.SendAsync(request);
          var data = await response.Content.ReadAsStringAsync();
          if (response.EnsureSuccessStatusCode().IsSuccessStatusCode)
          {
            // Dynamic access requires the parsed body to expose a value collection; items are added
            // as they come, following the next-page link until none remains.
            dynamic? result = data.ParseJson<object>(false);
            foreach (var item in result.value)
            {
              groups.Add(item);
            }
            url = NextLink(data);
          }
          else
          {
            LogManager.Error($"Bad Request to Azure: {data}");
            throw new InvalidOperationException("Bad request to Azure Graph API.");
          }
        }
      }
      return groups;
    }

    private static string? NextLink(string data)
    {
      using var doc = JsonDocument.Parse(data);
      return doc.RootElement.TryGetProperty("@odata.nextLink", out var link) ? link.GetString() : null;
    }

    public object Me()
    {
      // Set on the client's default headers, so the token also accompanies any later request sent
      // through this client.
      _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
      object result;
      string url = $"https://graph.microsoft.com/v1.0/me";
      LogManager.Debug($"Call to Azure Graph API: {url}");
      using (var response = _httpClient.GetAsync(url).Result)
      {
        var content = response.Content.ReadAsStringAsync().Result;
        // A non-success status is logged and raised rather than parsed as a profile.
        if (!response.IsSuccessStatusCode)
        {
          LogManager.Error($"Bad Request to Azure: {content}");
          throw new InvalidOperationException("Bad request to Azure Graph API.");
        }
        result = content.ParseJson<object>(false);
      }
      return result;
    }
  }
}
