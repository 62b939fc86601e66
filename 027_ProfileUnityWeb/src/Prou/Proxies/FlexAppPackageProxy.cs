/*
 * Extends the lite package proxy with the package's Image, read through the inherited protected
 * field, and a caller-set UseCount that the constructor leaves at 0.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class FlexAppPackageProxy : FlexAppPackageLiteProxy
    {
        public string Image { get { return FlexAppPackage.Image; } }

        public long UseCount { get; set; }

        public FlexAppPackageProxy(FlexAppPackage flexAppPackage) : base(flexAppPackage)
        {
        }
    }
}
