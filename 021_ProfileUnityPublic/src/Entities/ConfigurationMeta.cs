/*
 * Records who last deployed the configuration identified by ConfigurationId, and when.
 */
using System;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class ConfigurationMeta : ProuEntity
{
    public string ConfigurationId { get; set; }
    public string LastDeployedBy { get; set; }
    public DateTime LastDeployedDate { get; set; }
}
