/*
 * Carries a single license value as text in one settable property.
 */
namespace ProfileUnity.AspNet.Model.Server.License
{
    public class LicensingProxy
    {
        public string License { get; set; }
    }
}
