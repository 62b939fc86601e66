/*
 * Sends HTTP DELETE requests to a FlexDisk REST API, with one method per resource kind: disk
 * assignments, disks, links, mirrors, mounts, tasks, virtual center entries and their host
 * credentials, and view server entries. Each method gets a fresh CookieWebClient from the
 * inherited GetWebClient and disposes it when its request ends. It runs the whole call through the
 * inherited SafeExec, passing its own method name. Disk and Mirror decode the response body into a
 * FlexDiskTask and return it, while the other methods ignore the response. MethodType reports
 * "DELETE" to the base class.
 */
using ProfileUnity.FlexDisk.Proxies;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Utility.Web;
using System.Text;

namespace ProfileUnity.FlexDisk.Managers
{
    internal class FlexDiskDeleteWebApi : FlexDiskMethodWebApi, IFlexDiskDeleteWebApi
    {
        public void Assignment(string diskId, string assigneeSid)
        {
            SafeExec(() =>
            {
                using (CookieWebClient wc = GetWebClient())
                {
                    // F fills the placeholders in order, so Assignment("7", "abc") sends DELETE
                    // /api/disks/7/assignments/abc, with both ids placed into the path exactly as
                    // given.
                    wc.Delete("/api/disks/{0}/assignments/{1}".F(diskId, assigneeSid));
                }
            }, "Assignment");
        }


        public IFlexDiskTask Disk(string diskId)
        {
            return SafeExec(() =>
            {
                using (CookieWebClient wc = GetWebClient())
                {
                    // The response arrives as raw bytes and is decoded with Encoding.Default
                    // before JSON parsing into the concrete FlexDiskTask, which is returned
                    // through the IFlexDiskTask interface.
                    byte[] context = wc.Delete("/api/disks/{0}".F(diskId));
                    return Encoding.Default.GetString(context).ParseJson<FlexDiskTask>();
                }
            }, "Disk");
        }


        public void Link(string diskId, string linkId)
        {
            SafeExec(() =>
            {
                using (CookieWebClient wc = GetWebClient())
                {
                    wc.Delete("/api/disks/{0}/links/{1}".F(diskId, linkId));
                }
            }, "Link");
        }


        public IFlexDiskTask Mirror(string diskId, string mirrorId)
        {
            return SafeExec(() =>
            {
                using (CookieWebClient wc = GetWebClient())
                {
                    // This path is built by concatenation instead of F and has the same shape, so
                    // Mirror("7", "m2") sends DELETE /api/disks/7/datastores/m2.
                    byte[] context = wc.Delete("/api/disks/" + diskId + "/datastores/" + mirrorId);
                    return Encoding.Default.GetString(context).ParseJson<FlexDiskTask>();
                }
            }, "Mirror");
        }


        public void Mount(string diskId, string mountId)
        {
            SafeExec(() =>
            {
                using (CookieWebClient wc = GetWebClient())
                {
                    wc.Delete("/api/disks/{0}/mounts/{1}".F(diskId, mountId));
                }
            }, "Mount");
        }


        public void Task(string taskId)
        {
            SafeExec(() =>
            {
                using (CookieWebClient wc = GetWebClient())
                {
                    wc.Delete("/api/tasks/{0}".F(taskId));
                }
            }, "Task");
        }


        public void VirtualCenter(string vcId)
        {
            SafeExec(() =>
            {
                using (CookieWebClient wc = GetWebClient())
                {
                    wc.Delete("/api/vcs/" + vcId);
                }
            }, "VirtualCenter");
        }



        public void VirtualCenterHostCredentials(string vcId)
        {
            SafeExec(() =>
            {
                using (CookieWebClient wc = GetWebClient())
                {
                    // The same virtual center id path as VirtualCenter, with /hostcredentials
                    // appended: VirtualCenterHostCredentials("3") targets
                    // /api/vcs/3/hostcredentials.
                    wc.Delete("/api/vcs/" + vcId + "/hostcredentials");
                }
            }, "VirtualCenterHostCredentials");
        }

        public void HorizonHostCredentials(string horizonId)
        {
            SafeExec(() =>
            {
                using (CookieWebClient wc = GetWebClient())
                {
                    // The path has no suffix after the id, so HorizonHostCredentials("5") sends
                    // DELETE /api/viewservers/5.
                    wc.Delete("/api/viewservers/" + horizonId);
                }
            }, "HorizonHostCredentials");
        }
        /// <summary>
        /// Overrides the base member, naming the HTTP verb that every request in this class uses.
        /// </summary>
        public override string MethodType { get { return "DELETE"; } }
    }
}
