using System.IO;
using ProfileUnity.WindowsManagement.Commands;
using ProfileUnity.WindowsManagement.Exceptions;
using ProfileUnity.WindowsManagement.WindowsFeature;

namespace ProfileUnity.Tests.WindowsManagement
{
    public class WindowsFeatureManagerTests
    {
        private static WindowsFeatureManager Manager(ToolFolder tools, string featureInfo)
        {
            File.WriteAllText(Path.Combine(tools.Folder, "featureinfo.txt"), featureInfo);
            tools.Add("dism.exe", "case \"$*\" in *Get-FeatureInfo*) cat \"$(dirname \"$0\")/featureinfo.txt\";; esac");
            return new WindowsFeatureManager(new CommandFactory(tools.LogManager), tools.LogManager);
        }

        [Fact]
        public void DisabledFeatureIsEnabledOnlineWithoutRestart()
        {
            using var tools = new ToolFolder();

            Manager(tools, "Feature Name : RSAT\nState : Disabled\n").EnableFeature("RSAT");

            Assert.Equal("[/Online][/Get-FeatureInfo][/FeatureName:RSAT]\n[/Online][/Enable-Feature][/Quiet][/NoRestart][/FeatureName:RSAT]", tools.Calls.Trim());
        }

        [Fact]
        public void EnabledFeatureIsReportedAndLeftAlone()
        {
            using var tools = new ToolFolder();

            Assert.Throws<FeatureAlreadyEnabledException>(() => Manager(tools, "State : Enabled\n").EnableFeature("RSAT"));
            Assert.DoesNotContain("Enable-Feature", tools.Calls);
        }

        [Fact]
        public void DismErrorMeansTheStateIsUnknown()
        {
            using var tools = new ToolFolder();

            var e = Assert.Throws<CouldNotGetFeatureStateException>(() =>
                Manager(tools, "Error: 0x800f080c\n\nFeature name RSAT is unknown.\n").EnableFeature("RSAT"));
            Assert.Contains("0x800f080c", e.InnerException.Message);
        }
    }
}
