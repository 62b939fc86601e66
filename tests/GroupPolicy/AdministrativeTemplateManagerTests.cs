/*
 * Imports a small ADMX file and its ADML language file through AdministrativeTemplateManager and
 * checks two results built from them: the client-side tree of categories, settings and controls,
 * and the registry entries that stored setting and control states produce. Each test imports
 * afresh into its own temporary folder. The registry test reuses the ids the import assigned, so
 * no id has to be known in advance.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Manager;
using Path = System.IO.Path;

namespace ProfileUnity.Tests.GroupPolicy
{
    /// <summary>
    /// A small ADMX/ADML pair: a category under one defined in another file, a computer policy
    /// with a number element shown by a decimal box, and a user policy with enabled and disabled
    /// values.
    /// </summary>
    public class AdministrativeTemplateManagerTests
    {
        /// <summary>
        /// Timeout refers to Network by its bare name, Network refers to sample:Sample through the
        /// target prefix, and Sample hangs under windows:WindowsComponents, which no file here
        /// defines.
        /// </summary>
        private const string Admx = @"<?xml version=""1.0"" encoding=""utf-8""?>
<policyDefinitions xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" revision=""1.0"" schemaVersion=""1.0"" xmlns=""http://schemas.microsoft.com/GroupPolicy/2006/07/PolicyDefinitions"">
  <policyNamespaces>
    <target prefix=""sample"" namespace=""Sample.Policies"" />
    <using prefix=""windows"" namespace=""Microsoft.Policies.Windows"" />
  </policyNamespaces>
  <resources minRequiredRevision=""1.0"" />
  <categories>
    <category name=""Sample"" displayName=""$(string.Sample)"">
      <parentCategory ref=""windows:WindowsComponents"" />
    </category>
    <category name=""Network"" displayName=""$(string.Network)"">
      <parentCategory ref=""sample:Sample"" />
    </category>
  </categories>
  <policies>
    <policy name=""Timeout"" class=""Machine"" displayName=""$(string.Timeout)"" explainText=""$(string.Timeout_Help)"" presentation=""$(presentation.Timeout)"" key=""Software\Policies\Sample"" valueName=""TimeoutEnabled"">
      <parentCategory ref=""Network"" />
      <supportedOn ref=""windows:SUPPORTED_Windows7"" />
      <elements>
        <decimal id=""Seconds"" valueName=""TimeoutSeconds"" minValue=""1"" maxValue=""600"" />
      </elements>
    </policy>
    <policy name=""Banner"" class=""User"" displayName=""$(string.Banner)"" explainText=""$(string.Banner_Help)"" key=""Software\Policies\Sample"" valueName=""Banner"">
      <parentCategory ref=""Sample"" />
      <supportedOn ref=""windows:SUPPORTED_Windows7"" />
      <enabledValue><string>on</string></enabledValue>
      <disabledValue><delete /></disabledValue>
    </policy>
  </policies>
</policyDefinitions>";

        /// <summary>
        /// Display names and help texts resolve through the string table by the id inside
        /// $(string.…); the Timeout presentation pairs a text line with a decimal box bound to the
        /// element Seconds by refId.
        /// </summary>
        private const string Adml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<policyDefinitionResources xmlns=""http://schemas.microsoft.com/GroupPolicy/2006/07/PolicyDefinitions"" revision=""1.0"" schemaVersion=""1.0"">
  <displayName>Sample</displayName>
  <description>Sample policies</description>
  <resources>
    <stringTable>
      <string id=""Sample"">Sample Settings</string>
      <string id=""Network"">Network</string>
      <string id=""Timeout"">Connection timeout</string>
      <string id=""Timeout_Help"">Sets the timeout.</string>
      <string id=""Banner"">Show banner</string>
      <string id=""Banner_Help"">Shows a banner.</string>
    </stringTable>
    <presentationTable>
      <presentation id=""Timeout"">
        <text>Wait this long:</text>
        <decimalTextBox refId=""Seconds"" defaultValue=""30"">Seconds</decimalTextBox>
      </presentation>
    </presentationTable>
  </resources>
</policyDefinitionResources>";

        private readonly AdministrativeTemplateManager _manager = new AdministrativeTemplateManager();

        public AdministrativeTemplateManagerTests()
        {
            // The host sets the copier the template factory copies controls with.
            ObjectExtensions.SetCloneManager(new CloneManager());
        }

        private AdministrativeTemplateServerSide Import()
        {
            // CreateTempSubdirectory makes a new, uniquely named folder on each call, so repeated
            // imports never see each other's files.
            var folder = System.IO.Directory.CreateTempSubdirectory("h001b-admx").FullName;
            File.WriteAllText(Path.Combine(folder, "sample.admx"), Admx);
            File.WriteAllText(Path.Combine(folder, "sample.adml"), Adml);
            // The third argument comes back unchanged as the template's GpoId.
            return _manager.Import(Path.Combine(folder, "sample.admx"), Path.Combine(folder, "sample.adml"), "{gpo}");
        }

        [Fact]
        public void ImportBuildsComputerAndUserTreesWithTheLanguageFileTexts()
        {
            var template = _manager.ToClientSideModel(Import());

            // The root has exactly two nodes, computer first and user second, named from the
            // localized resources.
            Assert.Equal(new[] { Res.ComputerConfig, Res.UserConfig }, template.Categories.Select(x => x.Name));
            var computerComponents = Assert.Single(template.Categories[0].Children);
            // The parent category windows:WindowsComponents is defined in no file here, yet it
            // still becomes a node, named by its reference without the prefix.
            Assert.Equal("WindowsComponents", computerComponents.Name);
            // Under it sits Sample, shown by its language-file text, and under that only Network,
            // which holds the one machine policy.
            var network = Assert.Single(Assert.Single(computerComponents.Children, x => x.Name == "Sample Settings").Children);
            var timeout = Assert.Single(network.Settings);
            Assert.Equal(("Connection timeout", "Sets the timeout."), (timeout.Name, timeout.HelpText));
            // Controls come in presentation order: the text line, then the decimal box labelled by
            // its element text.
            Assert.Equal(new[] { "Wait this long:", "Seconds" }, timeout.Controls.Select(x => x.Label));
            // The box's defaultValue of 30 is read as an unsigned long, 30UL, not as a string or
            // an int.
            Assert.Equal(("DecimalTextBox", (object)30UL), (timeout.Controls[1].Type, timeout.Controls[1].Default));

            // The user tree repeats the path down to Sample but has no Network, since Network
            // holds only the machine policy Timeout; Banner sits directly in Sample.
            var userSample = Assert.Single(Assert.Single(template.Categories[1].Children).Children);
            Assert.Empty(userSample.Children);
            Assert.Equal("Show banner", Assert.Single(userSample.Settings).Name);
            Assert.Equal("{gpo}", template.GpoId);
            Assert.Equal(Admx, template.AdmxFileContent);
        }

        [Fact]
        public void RegistryEntriesFollowTheSettingStatesAndControlInputs()
        {
            var imported = Import();
            // Settings are looked up by their display text because their ids are whatever the
            // import assigned.
            var timeout = imported.Settings.Single(x => x.Name == "Connection timeout");
            var banner = imported.Settings.Single(x => x.Name == "Show banner");
            // The stored template holds only the file texts and the chosen states: Timeout enabled
            // with 120 typed into its decimal box, which is control index 1 after the text line,
            // and Banner disabled.
            var stored = new AdministrativeTemplate
            {
                AdmxFileContent = imported.AdmxFileContent,
                AdmlFileContent = imported.AdmlFileContent,
                Description = "sample",
                TemplateSettingStates = new List<TemplateSettingState>
                {
                    new TemplateSettingState { Id = timeout.Id, State = true },
                    new TemplateSettingState { Id = banner.Id, State = false }
                },
                SettingControlStates = new List<SettingControlState> { new SettingControlState { Id = timeout.Controls[1].Id, UserInputValue = "120" } }
            };

            var entries = _manager.ToRegistryEntries(new List<AdministrativeTemplate> { stored });

            // Trace: Banner is disabled, so its disabledValue <delete/> removes its value under
            // the current user, with empty data. Timeout is enabled but has no enabledValue, so
            // its own value becomes DWORD 1. Its Seconds element writes the typed 120 as a DWORD
            // under the local machine. The user entry comes first.
            Assert.Equal(new[]
            {
                (RegistryHiveType.CurrentUser, RegistryActionType.DeleteValue, "Banner", RegistryDataType.Sz, ""),
                (RegistryHiveType.LocalMachine, RegistryActionType.Create, "TimeoutEnabled", RegistryDataType.Dword, "1"),
                (RegistryHiveType.LocalMachine, RegistryActionType.Create, "TimeoutSeconds", RegistryDataType.Dword, "120")
            }, entries.Select(x => (x.Hive, x.Action, x.Value, x.DataType, x.Data)));
            // Every entry uses the key both policies share and takes the stored template's
            // Description.
            Assert.All(entries, x => Assert.Equal((@"Software\Policies\Sample", "sample"), (x.Key, x.Description)));
        }
    }
}
