/*
 * Holds one in-use application record as plain settable fields: user, application id and name, VM
 * name and disk path.
 */
namespace ProfileUnity.FlexDisk
{
    public class ApplicationInUse : ProfileUnity.Public.Interfaces.FlexDisk.IApplicationInUse
    {
        public string Username { get; set; }
        public string ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public string VmName { get; set; }
        public string DiskPath { get; set; }
    }
}
