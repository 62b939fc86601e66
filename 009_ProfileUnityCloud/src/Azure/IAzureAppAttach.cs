using ProfileUnity.Public.Interfaces.Security.Credentials;

namespace ProfileUnity.Cloud.Azure
{
  /// <summary>
  /// Declares one Sync taking a client ID, Azure subscription, resource group, host pool, location
  /// and Windows credentials for CIFS.
  /// </summary>
  public interface IAzureAppAttach
  {
    void Sync(string clientId, string subscriptionId, string resourceGroupName, string hostPoolName, string location, IWindowsCredentials credentialsForCifs);
  }
}
