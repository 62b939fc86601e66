/*
 * Carries one license value as a single string field.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class LicensingProxy
    {
        public string License { get; set; }
    }
}
