/*
 * Plain mutable holder for one account's Upn, distinguished name, domain and SAM account name.
 */
namespace ProfileUnity.Public.Utility
{
    public sealed class UpnAccount
    {
        public string Upn { get; set; }
        public string DistinguishedName { get; set; }
        public string Domain { get; set; }
        public string SamAccountName { get; set; }
    }
}
