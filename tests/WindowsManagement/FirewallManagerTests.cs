using ProfileUnity.WindowsManagement.Commands;
using ProfileUnity.WindowsManagement.Firewall;

namespace ProfileUnity.Tests.WindowsManagement
{
    public class FirewallManagerTests
    {
        [Fact]
        public void OpenPortReplacesThePortsRule()
        {
            using var tools = new ToolFolder();
            tools.Add("netsh.exe", "case \"$*\" in *delete*) echo 'No rules match the specified criteria.';; *) echo Ok.;; esac");

            new FirewallManager(new CommandFactory(tools.LogManager), tools.LogManager).OpenPort(8000);

            Assert.Equal("[advfirewall][firewall][delete][rule][name=ProfileUnity TCP 8000][protocol=TCP][localport=8000]\n" +
                         "[advfirewall][firewall][add][rule][name=ProfileUnity TCP 8000][dir=in][action=allow][protocol=TCP][localport=8000]",
                tools.Calls.Trim());
        }
    }
}
