/*
 * An AD user, adding account, name, domain and email fields to IAdObject, plus group SIDs as a
 * string map.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.ActiveDirectory
{
    public interface IUser : IAdObject
    {
        string AccountName { get; set; }
        string CommonName { get; set; }
        string Domain { get; set; }
        string Email { get; set; }
        string GivenName { get; set; }
        IDictionary<string,string> GroupSids { get; set; }
        string SurName { get; set; }
    }
}
