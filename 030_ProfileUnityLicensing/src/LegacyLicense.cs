/*
 * A plain property bag implementing ILegacyLicense, with every field, including Count and
 * Expiration, held as a string.
 */
using System;
using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.Licensing
{
  public class LegacyLicense : ILegacyLicense
  {
    public string Expiration { get; set; }

    public string Version { get; set; }

    public string Type { get; set; }

    public string Count { get; set; }

    public string Organization { get; set; }

    public string ProductKey { get; set; }

    public string Group { get; set; }
  }
}
