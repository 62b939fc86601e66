/*
 * SAML user record implementing ISamlUser. Name, ObjectCategory, ObjectGuid, Path and Sid are
 * getter-only with no constructor or initializer, so they stay null; ObjectClass and the remaining
 * members are settable.
 */
using ProfileUnity.Public.Interfaces.Directory.Saml;
using System.Collections.Generic;

namespace ProfileUnity.AspNet.Model.Login
{
    public class SamlUser : ISamlUser
    {
        public string Name { get; }
        public string ObjectCategory { get; }
        public string ObjectClass { get; set; }
        public string ObjectGuid { get; }
        public string Path { get; }
        public string Sid { get; }

        public string AccountName { get; set; }
        public string CommonName { get; set; }
        public string Domain { get; set; }
        public bool AdVerified { get; set; }
        public string Email { get; set; }
        public string GivenName { get; set; }
        public IDictionary<string, string> GroupSids { get; set; }
        public string SurName { get; set; }
    }
}
