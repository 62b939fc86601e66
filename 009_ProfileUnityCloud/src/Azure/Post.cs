using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Logger;
using System.Net.Http.Headers;

namespace ProfileUnity.Cloud.Azure
{
  /// <summary>
  /// Holds a logger, a bearer access token and its own HttpClient for the IGraphPost interface, all
  /// set from the primary constructor.
  /// </summary>
  public class Post(ILogManager logManager, string token) : IGraphPost
  {
    private readonly HttpClient _httpClient = new();
    private ILogManager LogManager { get; } = logManager;
    private string AccessToken { get; } = token;
  }
}
