/*
 * A plain data holder for a directory user that implements IActiveDirectoryUser. Every property is
 * a public get/set auto-property with no validation, so the values are whatever the code that
 * fills it assigns.
 */
using System.Collections.Generic;
using ProfileUnity.Localization;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.WindowsManagement.ActiveDirectory
{
    public class User : IActiveDirectoryUser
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
        /// Defaults to false until a caller sets it; the class never derives it from the other
        /// properties.
        /// </summary>
        public bool AdVerified { get; set; }
        public string Email { get; set; }
        public string GivenName { get; set; }
        public IDictionary<string, string> GroupSids { get; set; }
        public string SurName { get; set; }
    }
}
