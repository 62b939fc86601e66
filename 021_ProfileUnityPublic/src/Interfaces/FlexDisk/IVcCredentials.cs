/*
 * Lists a virtual center's id, host, port and user, with no password member.
 */
namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    public interface IVcCredentials
    {
        string Id { get; set; }

        string Host { get; set; }

        int Port { get; set; }

        string User { get; set; }
    }
}
