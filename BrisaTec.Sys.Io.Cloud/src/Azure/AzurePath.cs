/*
 * Azure blob paths under the az scheme, parsed by the shared base.
 */
namespace BrisaTec.Sys.Io.Cloud.Azure
{
    public class AzurePath : CloudPathBase, IAzurePath
    {
        public AzurePath() : base("az")
        {
        }
    }
}
