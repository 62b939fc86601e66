/*
 * Closes the generic disk record over the VM, mount, link and mirror proxy types.
 */
namespace ProfileUnity.FlexDisk.Proxies
{
    public class DiskProxy : DiskProxy<VirtualMachineProxy, MountProxy, LinkProxy, DiskMirrorProxy> { }
}
