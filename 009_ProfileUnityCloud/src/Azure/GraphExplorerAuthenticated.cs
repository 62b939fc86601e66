using Microsoft.Identity.Client;
using ProfileUnity.Public.Interfaces.Cloud.Azure;

namespace ProfileUnity.Cloud.Azure;

/// <summary>
/// The app registration the host signs in to Graph with, as the host last set it.
/// </summary>
public class GraphExplorerAuthenticated : IGraphExplorerAuthenticated
{
    public string ClientId { get; set; }
    public string TenantName { get; set; }
    public string TenantId { get; set; }
    public string ClientSecret { get; set; }
    public AuthenticationResult AuthResult { get; set; }
}
