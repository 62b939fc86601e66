/*
 * A property bag for an Azure resource group, with its provisioning state wrapped in a separate
 * ResourceGroupProperties object and its tags in a string dictionary.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ProfileUnity.Public.Entities;

public class AzureResourceGroup
{
    public string Id { get; set; }
    public string Location { get; set; }
    public string ManagedBy { get; set; }
    public string Name { get; set; }
    public ResourceGroupProperties Properties { get; set; }
    public Dictionary<string, string> Tags { get; set; }
    public string Type { get; set; }
}

public class ResourceGroupProperties
{
    /// <summary>
    /// The provisioning state is the only value this class carries.
    /// </summary>
    public string ProvisioningState { get; set; }
}
