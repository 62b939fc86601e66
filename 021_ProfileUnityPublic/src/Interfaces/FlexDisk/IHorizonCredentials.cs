/*
 * Holds Horizon host credentials: host, port, user and password, an Encrypted flag, and the
 * FlexDisk hosts they are assigned to.
 */
namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    public interface IHorizonCredentials
    {
        string Id { get; set; }
        string Domain { get; set; }
        string Host { get; set; }
        int Port { get; set; }
        string User { get; set; }
        string Password { get; set; }
        bool Encrypted { get; set; }
        string AssignedFlexDiskHosts { get; set; }
    }
}
