/*
 * Directory user with settable account, name, domain and email fields; GroupSids maps strings to
 * strings, and AdVerified is a settable flag.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Directory
{
    public interface IUser : IDirectoryObject
    {
        string AccountName { get; set; }
        string CommonName { get; set; }

        string Domain { get; set; }

        bool AdVerified { get; set; }

        string Email { get; set; }

        string GivenName { get; set; }

        IDictionary<string, string> GroupSids { get; set; }

        string SurName { get; set; }
    }
}
