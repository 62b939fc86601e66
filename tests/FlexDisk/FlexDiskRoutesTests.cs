/*
 * Drives the console's FlexDisk routes through a shared SignedInConsole fixture. Each test points
 * the single seeded FlexDisk server at a FlexDiskStandIn that accepts the database user and
 * password. The tests then post, list and delete a disk, page user disks, update stored Horizon
 * credentials, or search servers. A FlexDiskStandIn with a different password shows that a server
 * whose login differs from the database login is refused with AuthenticationFailedException.
 */
using System;
using System.Linq;
using System.Net.Http;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Tests.AspNet;
using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.FlexDisk
{
    /// <summary>
    /// 014's FlexDisk routes over the FlexDisk stand-in: the FlexDisk login is the database login.
    /// </summary>
    public class FlexDiskRoutesTests : IClassFixture<SignedInConsole>
    {
        /// <summary>
        /// IClassFixture gives every test in this class the same signed-in console, so changes such
        /// as the repointed server carry over from one test to the next.
        /// </summary>
        private readonly SignedInConsole _console;

        public FlexDiskRoutesTests(SignedInConsole console)
        {
            _console = console;
        }

        /// <summary>
        /// Returns the DiskPath of each row on the first page of up to 50 disks.
        /// </summary>
        private string[] DiskPaths() =>
            _console.Send(HttpMethod.Get, "api/disk?rows=50&page=1")["Tag"]["Rows"].Select(d => (string)d["DiskPath"]).ToArray();

        [Fact]
        public void DiskIsPostedListedAndDeletedAndAServerWithAnotherLoginIsRefused()
        {
            using var flexDisk = new FlexDiskStandIn(SignedInConsole.DatabaseUser, SignedInConsole.DatabasePassword);
            using var otherLogin = new FlexDiskStandIn(SignedInConsole.DatabaseUser, "another-Pass1");

            // The server a new database seeds for this machine, pointed at the stand-in.
            var server = _console.Send(HttpMethod.Get, "api/flexdisk?rows=10&page=1")["Tag"]["Rows"].Single();
            // Posting with the existing Id and Name repoints that server at the FlexDiskStandIn's
            // port on localhost, and the test expects Success.
            Assert.Equal("Success", (string)_console.Send(HttpMethod.Post, "api/flexdisk", new { Id = (string)server["Id"], Name = (string)server["Name"], Address = "localhost", flexDisk.Port })["Type"]);

            // A fresh GUID keeps the path unique, since all tests share one console and database.
            var diskPath = $"[ds1] h021/{Guid.NewGuid()}.vmdk";
            Assert.Equal("Success", (string)_console.Send(HttpMethod.Post, "api/disk", new { DiskPath = diskPath, Label = "h021", SizeGB = 1 })["Type"]);
            Assert.Contains(diskPath, DiskPaths());

            // Looks up the posted disk's Id by its unique path, because the route deletes by Id.
            var id = (string)_console.Send(HttpMethod.Get, "api/disk?rows=50&page=1")["Tag"]["Rows"].Single(d => (string)d["DiskPath"] == diskPath)["Id"];
            Assert.Equal("Success", (string)_console.Send(HttpMethod.Delete, $"api/disk/{id}?type=uia")["Type"]);
            Assert.DoesNotContain(diskPath, DiskPaths());

            // Repointing at the FlexDiskStandIn with another password makes the next listing fail
            // with an Error whose message names AuthenticationFailedException.
            Assert.Equal("Success", (string)_console.Send(HttpMethod.Post, "api/flexdisk", new { Id = (string)server["Id"], Name = (string)server["Name"], Address = "localhost", otherLogin.Port })["Type"]);
            var refused = _console.Send(HttpMethod.Get, "api/disk?rows=50&page=1");
            Assert.Equal("Error", (string)refused["Type"]);
            Assert.Contains(nameof(AuthenticationFailedException), (string)refused["Message"]);
        }

        [Fact]
        public void FirstPageOfUserDisksHoldsAPostedDisk()
        {
            using var flexDisk = new FlexDiskStandIn(SignedInConsole.DatabaseUser, SignedInConsole.DatabasePassword);
            var server = _console.Send(HttpMethod.Get, "api/flexdisk?rows=10&page=1")["Tag"]["Rows"].Single();
            _console.Send(HttpMethod.Post, "api/flexdisk", new { Id = (string)server["Id"], Name = (string)server["Name"], Address = "localhost", flexDisk.Port });

            var diskPath = $"[ds1] h021/{Guid.NewGuid()}.vmdk";
            // The disk is posted with Udd set and HostVm.Kind "Udd"; the udd route's first page
            // has to list it.
            _console.Send(HttpMethod.Post, "api/disk", new { DiskPath = diskPath, Label = "h021", SizeGB = 1, Udd = true, HostVm = new { Kind = "Udd" } });

            var firstPage = _console.Send(HttpMethod.Get, "api/disk/udd?rows=10&page=1");
            Assert.Equal("Success", (string)firstPage["Type"]);
            Assert.Contains(diskPath, firstPage["Tag"]["Rows"].Select(d => (string)d["DiskPath"]));
        }

        [Fact]
        public void HorizonCredentialsOfAStoredBrokerAreUpdatedUnderTheSameHost()
        {
            using var flexDisk = new FlexDiskStandIn(SignedInConsole.DatabaseUser, SignedInConsole.DatabasePassword);
            var server = _console.Send(HttpMethod.Get, "api/flexdisk?rows=10&page=1")["Tag"]["Rows"].Single();
            var serverId = (string)server["Id"];
            _console.Send(HttpMethod.Post, "api/flexdisk", new { Id = serverId, Name = (string)server["Name"], Address = "localhost", flexDisk.Port });

            // A unique host lets the entry be picked out of the broker list by Host alone.
            var host = $"h021-{Guid.NewGuid()}.local";
            Assert.Equal("Success", (string)_console.Send(HttpMethod.Post, $"api/flexdisk/{serverId}/horizon", new { Host = host, User = "first", Password = "Pass1", Domain = "h021" })["Type"]);
            var id = (string)_console.Send(HttpMethod.Get, $"api/flexdisk/{serverId}/horizon")["Tag"].Single(h => (string)h["Host"] == host)["Id"];

            // Sending the stored Id updates that entry. Single below also proves the host still
            // has just one entry, now with User "second".
            var updated = _console.Send(HttpMethod.Post, $"api/flexdisk/{serverId}/horizon", new { Id = id, Host = host, User = "second", Password = "Pass1", Domain = "h021", Encrypted = true });
            Assert.Equal("Success", (string)updated["Type"]);
            Assert.Equal("second", (string)_console.Send(HttpMethod.Get, $"api/flexdisk/{serverId}/horizon")["Tag"].Single(h => (string)h["Host"] == host)["User"]);
        }

        [Fact]
        public void ListingServersWithASearchThatMatchesNoneSavesNoServer()
        {
            // The counts before and after a search that matches no server must be equal, so the
            // search saved no server.
            var servers = _console.Send(HttpMethod.Get, "api/flexdisk?rows=50&page=1")["Tag"]["Rows"].Count();

            var search = _console.Send(HttpMethod.Get, "api/flexdisk?rows=50&page=1&searchTerm=h021-no-such-server");
            Assert.Equal("Success", (string)search["Type"]);
            Assert.Empty(search["Tag"]["Rows"]);
            Assert.Equal(servers, _console.Send(HttpMethod.Get, "api/flexdisk?rows=50&page=1")["Tag"]["Rows"].Count());
        }
    }
}
