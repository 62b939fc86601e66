/*
 * Hands the gs and go schemes to CloudPathBase for this storage's paths.
 */
namespace BrisaTec.Sys.Io.Cloud.Google
{
    public class GooglePath : CloudPathBase, IGooglePath
    {
        public GooglePath() : base("gs", "go")
        {
        }
    }
}
