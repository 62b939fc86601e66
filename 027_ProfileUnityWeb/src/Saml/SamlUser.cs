/*
 * Holds a user identity made from SAML sign-in data under the ISamlUser contract. The
 * directory-style fields (name, category, GUID, path, SID) are get-only, while account, names,
 * domain, email, the AdVerified flag and the group SID map can be set after construction.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.Directory.Saml;

namespace ProfileUnity.Web.Saml
{
    public class SamlUser : ISamlUser
    {
        #region Fields

        public string Name { get; }
        public string ObjectCategory { get; }
        public string ObjectClass { get; set; }
        public string ObjectGuid { get; }
        public string Path { get; }
        public string Sid { get; }

        public string AccountName { get; set; }
        public string CommonName { get; set; }
        public string Domain { get; set; }
        public bool AdVerified{get; set; }
        public string Email { get; set; }
        public string GivenName { get; set; }
        public IDictionary<string, string> GroupSids { get; set; }
        public string SurName { get; set; }

        #endregion
    }
}
