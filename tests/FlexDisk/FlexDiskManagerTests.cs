/*
 * Tests FlexDiskManager's web client against an HttpListener on a free loopback port. Serve starts
 * a background thread that answers /login with 200, /api/disks/d-1 with the given status and body,
 * and everything else with 404. It then signs in through manager.Web and runs the given call. One
 * test checks that a disk's fields, nested objects and lists are read from the JSON. The other
 * checks that a 404's body text becomes the exception message and that OnFail names the failing
 * call.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NSubstitute;
using ProfileUnity.FlexDisk.Managers;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Serializer;

namespace ProfileUnity.Tests.FlexDisk
{
    /// <summary>
    /// The FlexDisk service's web API answered by a local listener: it accepts the login and
    /// answers one disk path with the given status and body.
    /// </summary>
    public class FlexDiskManagerTests
    {
        private const string DiskJson = """
            {"id":"d-1","label":"Office","sizeGB":20,"inUse":true,"hostVmId":"vm-7",
             "hostVm":{"id":"vm-7","name":"h015-vm","kind":"Horizon"},
             "mounts":[{"id":"m-1","userName":"CORP\\ann","vmName":"h015-vm","mountTime":"2024-05-01T08:30:00Z"}],
             "links":[{"id":"l-1","name":"base","path":"[ds1] disks/office.vmdk","fileSizeBytes":5368709120}],
             "mirroredDatastores":[{"id":"mr-1","dsMoRef":"datastore-12","outOfSync":true}]}
            """;

        [Fact]
        public void DiskIsBuiltFromTheServiceJson()
        {
            var disk = Serve(HttpStatusCode.OK, DiskJson, web => web.Get.Disk("d-1"));

            Assert.Equal("Office", disk.Label);
            Assert.Equal(20, disk.SizeGB);
            Assert.True(disk.InUse);
            Assert.Equal("h015-vm", disk.HostVm.Name);
            Assert.Equal(@"CORP\ann", Assert.Single(disk.Mounts).UserName);
            // Compared in UTC, so the result does not depend on the machine's time zone.
            Assert.Equal(new DateTime(2024, 5, 1, 8, 30, 0, DateTimeKind.Utc), Assert.Single(disk.Mounts).MountTime.ToUniversalTime());
            // The size is above Int32.MaxValue (2147483647), so FileSizeBytes has to hold a 64-bit
            // value.
            Assert.Equal(5368709120, Assert.Single(disk.Links).FileSizeBytes);
            Assert.True(Assert.Single(disk.MirroredDatastores).OutOfSync);
        }

        [Fact]
        public void ServiceErrorTextIsRaisedAndReportedAsFailure()
        {
            string failed = null;

            // The subscribe action attaches the OnFail handler before the call, so the failure
            // event is recorded.
            var error = Assert.ThrowsAny<Exception>(() => Serve(HttpStatusCode.NotFound, "Disk d-1 does not exist", web => web.Get.Disk("d-1"),
                manager => manager.OnFail += (sender, arg) => failed = arg.Name));

            Assert.Equal("The FlexDisk server returned an error: Disk d-1 does not exist", error.Message);
            // The event reports the call's name, here Disk for web.Get.Disk.
            Assert.Equal("Disk", failed);
        }

        private static T Serve<T>(HttpStatusCode status, string body, Func<IFlexDiskWebApi, T> call, Action<IFlexDiskManager> subscribe = null)
        {
            StringExtensions.SetJsonSerializerManager(new JsonSerializerManager());
            // A probe on port 0 finds a free port; it is released and the port is reused for the
            // HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var baseAddress = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(baseAddress);
            listener.Start();
            var serving = new Thread(() =>
            {
                try
                {
                    // Answers requests until the listener is disposed when Serve returns. The
                    // exceptions GetContext then throws end the loop.
                    while (true)
                    {
                        var context = listener.GetContext();
                        var isDisk = context.Request.Url.AbsolutePath == "/api/disks/d-1";
                        // Only the disk path gets the given status and body; /login gets 200 with
                        // an empty body, and any other path gets 404.
                        context.Response.StatusCode = (int)(isDisk ? status : context.Request.Url.AbsolutePath == "/login" ? HttpStatusCode.OK : HttpStatusCode.NotFound);
                        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(isDisk ? body : ""));
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true };
            serving.Start();

            IFlexDiskManager manager = new FlexDiskManager(Substitute.For<ILogManager>(), null, null, null, null, null, null);
            subscribe?.Invoke(manager);
            // The call runs inside Serve, while the listener is still open.
            return call(manager.Web(baseAddress, "h015", "secret".ToSecureString(), null));
        }
    }
}
