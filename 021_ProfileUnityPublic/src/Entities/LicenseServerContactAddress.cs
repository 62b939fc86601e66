/*
 * Server contact entry whose strings start empty; UTC and local run times are stored separately,
 * and neither is derived from the other.
 */
using System;

namespace ProfileUnity.Public.Entities;

public class LicenseServerContactAddress : ProuEntity
{
    public string ServerAddress { get; set; } = string.Empty;
    public int Port { get; set; }
    public string MachineGuid { get; set; } = string.Empty;
    public DateTime LastKnownRunningUTC { get; set; }
    public DateTime LastKnownRunningLocal { get; set; }
}
