/*
 * One saved snapshot of a configuration, holding its serialized JSON with its name, who last
 * modified it and when.
 */
using System;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class ConfigurationRevision
{
    public string ConfigurationJson { get; set; }
    public DateTime DateLastModified { get; set; }
    public string LastModifiedBy { get; set; }
    public string Name { get; set; }
}
