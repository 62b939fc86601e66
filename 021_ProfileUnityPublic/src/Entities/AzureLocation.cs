/*
 * Data shapes for an Azure location. The location holds zone mappings and a LocationMetadata,
 * whose PairedRegion list names related regions by id, name and subscription. None of these types
 * has logic, so lists stay null unless set.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ProfileUnity.Public.Entities;

public class AzureLocation
{
    public List<AvailabilityZoneMappings> AvailabilityZoneMappings { get; set; }
    public string DisplayName { get; set; }
    public string Id { get; set; }
    public LocationMetadata Metadata { get; set; }
    public string Name { get; set; }
    public string RegionalDisplayName { get; set; }
    public string SubscriptionId { get; set; }
    public string Type { get; set; }
}

public class AvailabilityZoneMappings
{
    public string LogicalZone { get; set; }
    public string PhysicalZone { get; set; }
}

public class LocationMetadata
{
    public string Geography { get; set; }
    public string GeographyGroup { get; set; }
    public string HomeLocation { get; set; }
    /// <summary>
    /// Latitude and Longitude are kept as strings, so callers that need numbers must parse them.
    /// </summary>
    public string Latitude { get; set; }
    public string Longitude { get; set; }
    public List<PairedRegion> PairedRegion { get; set; }
    public string PhysicalLocation { get; set; }
    public string RegionCategory { get; set; }
    public string RegionType { get; set; }
}

public class PairedRegion
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string SubscriptionId { get; set; }
}
