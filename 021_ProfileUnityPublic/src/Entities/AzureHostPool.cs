/*
 * A property bag for an Azure host pool's identity, name, location, type, kind and string tags;
 * Tags is null unless set.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ProfileUnity.Public.Entities;

public class AzureHostPool
{
    public string Identity { get; set; }
    public string Id { get; set; }
    public string Name { get; set; }
    public string Location { get; set; }
    public string Type { get; set; }
    public IDictionary<string, string> Tags { get; set; }
    public string Kind { get; set; }
}
