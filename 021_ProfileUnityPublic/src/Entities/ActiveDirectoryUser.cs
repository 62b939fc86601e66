/*
 * A settable property bag holding the directory attributes of one user, implementing
 * IActiveDirectoryUser so it can be passed where that interface is expected. It has no logic, so
 * every value is whatever the caller or deserializer put there.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.Public.Entities;

/// <summary>Represents a selected Active Directory User.</summary>
public class ActiveDirectoryUser : IActiveDirectoryUser
{
    public string Name { get; set; }
    public string ObjectCategory { get; set; }
    public string ObjectClass { get; set; }
    public string ObjectGuid { get; set; }
    public string Path { get; set; }
    public string Sid { get; set; }
    public string AccountName { get; set; }
    public string CommonName { get; set; }
    public string Domain { get; set; }
    /// <summary>
    /// AdVerified stays false until it is set explicitly.
    /// </summary>
    public bool AdVerified { get; set; }
    public string Email { get; set; }
    public string GivenName { get; set; }
    public IDictionary<string, string> GroupSids { get; set; }
    public string SurName { get; set; }
}
