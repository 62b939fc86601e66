/*
 * Holds certificate data and its password as strings; Exportable starts true unless a caller sets
 * it to false.
 */
using ProfileUnity.Public.Interfaces.Certificate;

namespace ProfileUnity.Public.Entities.Cluster;

public class Certificate : ICertificate
{
    public string Data { get; set; }
    public string Password { get; set; }
    public bool Exportable { get; set; } = true;
}
