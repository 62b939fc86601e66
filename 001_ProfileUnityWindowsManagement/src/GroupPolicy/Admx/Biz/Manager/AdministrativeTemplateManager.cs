/*
 * Turns ADMX/ADML policy templates into three shapes: the full server-side model, a client-side
 * view for editing, and the registry writes and removals that a configured template applies.
 * Import builds the model through the factory and attaches both file texts. ToServerSideModel
 * rebuilds the model from those texts, or else from the file paths, and then lays the stored
 * setting states and control inputs over it by id. ToClientSideModel and ToRegistryEntries both
 * start from ToServerSideModel, so a state or input whose id the rebuilt model lacks is left out
 * of both. The description, disabled flag, sequence and filter pass unchanged from the stored
 * template to the models and to every registry entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.WindowsManagement;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Factory;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.DataAccess;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Manager
{
    /// <summary>
    /// Imports ADMX/ADML pairs and turns a stored template (files plus the chosen setting and
    /// control states) back into its full model, its client-side view, or the registry entries it
    /// sets.
    /// </summary>
    public class AdministrativeTemplateManager : IAdministrativeTemplateManager
    {
        /// <summary>
        /// One factory instance serves every call, and the manager keeps no other state.
        /// </summary>
        private readonly IAdministrativeTemplateFactory _administrativeTemplateFactory = new AdministrativeTemplateFactory();

        /// <summary>
        /// The file texts travel with the template, so it can be rebuilt where the files are not
        /// reachable.
        /// </summary>
        public AdministrativeTemplateServerSide Import(string admxFile, string admlFile, string gpoId)
        {
            // If the factory returns null, the import ends before either file is read, so the
            // caller gets null rather than an exception.
            var template = _administrativeTemplateFactory.Build(admxFile, admlFile);
            if (template == null)
                return null;

            template.GpoId = gpoId;
            // The files are read again here, after the factory has parsed them, and a read failure
            // throws out of Import.
            template.AdmxFileContent = System.IO.File.ReadAllText(admxFile);
            template.AdmlFileContent = System.IO.File.ReadAllText(admlFile);
            return template;
        }

        /// <summary>
        /// Rebuilds the model from the stored file texts (or, without them, the files) and applies
        /// the template's setting and control states.
        /// </summary>
        public AdministrativeTemplateServerSide ToServerSideModel(AdministrativeTemplate administrativeTemplate)
        {
            AdministrativeTemplateServerSide template;
            // The stored texts are used only when IsNotEmpty holds for both of them. If either is
            // missing, the method falls back to the paths, so a template saved with only one text
            // is rebuilt from disk.
            if (administrativeTemplate.AdmxFileContent.IsNotEmpty() && administrativeTemplate.AdmlFileContent.IsNotEmpty())
            {
                var policyDefinitions = new AdmxFileSerializer().Deserialize(new StringReader(administrativeTemplate.AdmxFileContent));
                var policyDefinitionResources = new AdmlFileSerializer().Deserialize(new StringReader(administrativeTemplate.AdmlFileContent));
                template = _administrativeTemplateFactory.Build(policyDefinitions, policyDefinitionResources);
            }
            else
            {
                // On this path a missing or unreadable file surfaces as a FileNotFoundException
                // naming the ADMX path, instead of a null model that the steps below would
                // dereference.
                template = _administrativeTemplateFactory.Build(administrativeTemplate.AdmxFile, administrativeTemplate.AdmlFile)
                           ?? throw new FileNotFoundException(administrativeTemplate.AdmxFile);
            }

            // Paths and texts are copied from the stored template, not taken from the rebuilt one,
            // so the result carries back exactly what was saved.
            template.AdmxFile = administrativeTemplate.AdmxFile;
            template.AdmlFile = administrativeTemplate.AdmlFile;
            template.AdmxFileContent = administrativeTemplate.AdmxFileContent;
            template.AdmlFileContent = administrativeTemplate.AdmlFileContent;
            template.GpoId = administrativeTemplate.GpoId;
            template.GpoDisplayName = administrativeTemplate.GpoDisplayName;
            CopyConfigurationSetting(administrativeTemplate, template);

            // States are matched to settings by id. A state whose id no rebuilt setting has is
            // ignored, and a setting without a state keeps whatever State the factory gave it.
            foreach (var state in administrativeTemplate.TemplateSettingStates)
            {
                var setting = template.Settings.FirstOrDefault(x => x.Id == state.Id);
                if (setting != null)
                    setting.State = state.State;
            }

            // Controls are flattened across all settings, so an input is found by its id alone. If
            // two settings share a control id, the first one in order receives the input.
            var controls = template.Settings.SelectMany(x => x.Controls).ToList();
            foreach (var state in administrativeTemplate.SettingControlStates)
            {
                var control = controls.FirstOrDefault(x => x.Id == state.Id);
                if (control != null)
                    control.UserInputValue = state.UserInputValue;
            }

            return template;
        }

        public AdministrativeTemplateClientSide ToClientSideModel(AdministrativeTemplate administrativeTemplate)
        {
            // Any exception from the rebuild, such as the FileNotFoundException above, propagates
            // from here.
            return ToClientSideModel(ToServerSideModel(administrativeTemplate));
        }

        public AdministrativeTemplateClientSide ToClientSideModel(AdministrativeTemplateServerSide administrativeTemplate)
        {
            // A null model gives a null view rather than an exception.
            if (administrativeTemplate == null)
                return null;

            // Only settings with a state and controls with a non-null input are listed, so the
            // view carries the choices that were made and nothing for untouched settings.
            // Categories are converted recursively together with their child categories.
            var clientSide = new AdministrativeTemplateClientSide
            {
                AdmxFile = administrativeTemplate.AdmxFile,
                AdmlFile = administrativeTemplate.AdmlFile,
                AdmxFileContent = administrativeTemplate.AdmxFileContent,
                AdmlFileContent = administrativeTemplate.AdmlFileContent,
                GpoId = administrativeTemplate.GpoId,
                GpoDisplayName = administrativeTemplate.GpoDisplayName,
                Categories = administrativeTemplate.Categories.Select(ToClientSide).ToList(),
                TemplateSettingStates = administrativeTemplate.Settings.Where(x => x.State.HasValue)
                    .Select(x => new TemplateSettingState { Id = x.Id, State = x.State }).ToList(),
                SettingControlStates = administrativeTemplate.Settings.SelectMany(x => x.Controls).Where(x => x.UserInputValue != null)
                    .Select(x => new SettingControlState { Id = x.Id, UserInputValue = x.UserInputValue }).ToList()
            };
            CopyConfigurationSetting(administrativeTemplate, clientSide);
            return clientSide;
        }

        /// <summary>
        /// The recursion over Children mirrors the category tree. Controls for which
        /// ToSettingControl returns null are dropped before conversion.
        /// </summary>
        private static TemplateCategoryClientSide ToClientSide(TemplateCategory category)
        {
            return new TemplateCategoryClientSide
            {
                Id = category.Id,
                Name = category.Name,
                Children = category.Children.Select(ToClientSide).ToList(),
                Settings = category.Settings.Select(setting => new TemplateSettingClientSide
                {
                    Id = setting.Id,
                    Name = setting.Name,
                    HelpText = setting.HelpText,
                    Controls = setting.Controls.Select(x => x.ToSettingControl()).Where(x => x != null).Select(ToClientSide).ToList()
                }).ToList()
            };
        }

        /// <summary>
        /// Default and Suggestion are taken from whichever member each control type uses for them.
        /// A control type outside the switch, such as a list box or a multi-line text box, leaves
        /// both unset. The kind of value in Default follows the control: a number for a decimal
        /// box, a bool for a check box, an item position for a drop-down.
        /// </summary>
        private static SettingControlClientSide ToClientSide(SettingControl control)
        {
            var clientSide = new SettingControlClientSide { Id = control.Id, Label = control.Label, Type = control.Type };
            switch (control)
            {
                case SettingControlDecimalTextBox c:
                    clientSide.Default = c.DefaultValue;
                    break;
                case SettingControlLongDecimalTextBox c:
                    clientSide.Default = c.DefaultValue;
                    break;
                case SettingControlTextBox c:
                    clientSide.Default = c.DefaultValue;
                    break;
                case SettingControlCheckBox c:
                    clientSide.Default = c.DefaultChecked;
                    break;
                case SettingControlComboBox c:
                    clientSide.Default = c.Default;
                    clientSide.Suggestion = c.Suggestion;
                    break;
                case SettingControlDropdownList c:
                    clientSide.Default = c.DefaultItem;
                    clientSide.Suggestion = c.Suggestion;
                    break;
            }
            return clientSide;
        }

        /// <summary>
        /// The registry writes of every configured setting: an enabled setting writes its enabled
        /// value and list and its controls' values, a disabled one its disabled value and list and
        /// removes its controls' values. Each entry carries its template's filter and order.
        /// </summary>
        public List<AdministrativeTemplateRegistry> ToRegistryEntries(List<AdministrativeTemplate> administrativeTemplates)
        {
            // Entries are appended in template order, then setting order, then control order
            // within each setting.
            var entries = new List<AdministrativeTemplateRegistry>();
            foreach (var administrativeTemplate in administrativeTemplates)
            {
                // Each template is rebuilt in full, so a missing file for any one template throws
                // and no list is returned at all.
                var template = ToServerSideModel(administrativeTemplate);
                // A setting without a state was never configured and emits nothing.
                foreach (var setting in template.Settings.Where(x => x.State.HasValue))
                {
                    // A setting of any class type other than User writes to LocalMachine.
                    var hive = setting.ClassType == SettingType.User ? RegistryHiveType.CurrentUser : RegistryHiveType.LocalMachine;
                    var enabled = setting.State.Value;
                    var templateEntries = new List<AdministrativeTemplateRegistry>();

                    // Only the side of the value set that matches the state is written; for
                    // example, a disabled setting writes its disabled value and list. These
                    // entries carry no client extension.
                    var values = setting.Values.Where(x => x.Enabled == enabled).ToList();
                    templateEntries.AddRange(values.Select(x => ToRegistry(x, null)));
                    // A policy that names a value but not what to write there writes 1 when enabled
                    // and 0 when disabled.
                    if (setting.RegValueName.IsNotEmpty() && !values.Any(x => x.ValueCategory == SettingValueCategory.EnabledValue || x.ValueCategory == SettingValueCategory.DisabledValue))
                        templateEntries.Add(Entry(setting.RegKey, setting.RegValueName, RegistryDataType.Dword, enabled ? "1" : "0", null));

                    // A control that ToSettingControl turns into null matches no case in either
                    // switch and adds nothing.
                    foreach (var control in setting.Controls.Select(x => x.ToSettingControl()))
                    {
                        templateEntries.AddRange(enabled ? ToRegistry(control) : ToRegistryDelete(control));
                    }

                    // Hive and the template's configuration fields are set on every entry only
                    // after all entries are built, because the builder helpers leave them unset.
                    foreach (var entry in templateEntries)
                    {
                        entry.Hive = hive;
                        CopyConfigurationSetting(administrativeTemplate, entry);
                    }
                    entries.AddRange(templateEntries);
                }
            }
            return entries;
        }

        /// <summary>
        /// Builds the writes for one control of an enabled setting. Every case needs the control's
        /// element, and a control without one yields nothing. Numeric boxes fall back to their
        /// default when no input was given: with no input and a default of 1, the value "1" is
        /// written as a DWORD, or as a string when StoreAsText is set.
        /// </summary>
        private static IEnumerable<AdministrativeTemplateRegistry> ToRegistry(SettingControl control)
        {
            switch (control)
            {
                case SettingControlDecimalTextBox c when c.Element != null:
                    var decimalValue = c.UserInputValue ?? c.DefaultValue.ToString();
                    yield return Entry(c.Element.RegKey, c.Element.RegValueName, c.Element.StoreAsText ? RegistryDataType.Sz : RegistryDataType.Dword, decimalValue, c.Element.ClientExtension);
                    break;
                case SettingControlLongDecimalTextBox c when c.Element != null:
                    var longDecimalValue = c.UserInputValue ?? c.DefaultValue.ToString();
                    yield return Entry(c.Element.RegKey, c.Element.RegValueName, c.Element.StoreAsText ? RegistryDataType.Sz : RegistryDataType.Qword, longDecimalValue, c.Element.ClientExtension);
                    break;
                case SettingControlTextBox c when c.Element != null:
                    yield return Entry(c.Element.RegKey, c.Element.RegValueName, c.Element.Expandable ? RegistryDataType.ExpandSz : RegistryDataType.Sz, c.UserInputValue ?? c.DefaultValue ?? "", c.Element.ClientExtension);
                    break;
                case SettingControlComboBox c when c.Element != null:
                    yield return Entry(c.Element.RegKey, c.Element.RegValueName, c.Element.Expandable ? RegistryDataType.ExpandSz : RegistryDataType.Sz, c.UserInputValue ?? c.Default ?? "", c.Element.ClientExtension);
                    break;
                case SettingControlCheckBox c when c.Element != null:
                    // A true or false value, when present, is written as is. With neither a value
                    // nor a list, a DWORD 1 or 0 is written, so an unchecked box with neither
                    // writes 0. Any list items follow in both cases.
                    var isChecked = c.UserInputValue ?? c.DefaultChecked;
                    var value = isChecked ? c.Element.TrueValue : c.Element.FalseValue;
                    var list = isChecked ? c.Element.TrueList : c.Element.FalseList;
                    if (value != null)
                        yield return ToRegistry(value, c.Element.ClientExtension);
                    else if (list == null)
                        yield return Entry(c.Element.RegKey, c.Element.RegValueName, RegistryDataType.Dword, isChecked ? "1" : "0", c.Element.ClientExtension);
                    foreach (var item in list ?? new List<SettingValue>())
                        yield return ToRegistry(item, c.Element.ClientExtension);
                    break;
                case SettingControlDropdownList c when c.Element != null:
                    // The input, or else the default, is used as an index into the items. An index
                    // outside 0..Count-1, for example 3 when there are three items, selects
                    // nothing, and no entry is written.
                    var selected = c.UserInputValue ?? (int)c.DefaultItem;
                    var enumItem = selected >= 0 && selected < c.Element.Items.Count ? c.Element.Items[selected] : null;
                    if (enumItem?.Value != null)
                        yield return ToRegistry(enumItem.Value, c.Element.ClientExtension);
                    foreach (var item in enumItem?.ValueList ?? new List<SettingValue>())
                        yield return ToRegistry(item, c.Element.ClientExtension);
                    break;
                case SettingControlMultiTextBox c when c.Element != null:
                    // Lines are joined with CRLF after empty lines are removed. With no input, an
                    // empty string is written.
                    yield return Entry(c.Element.RegKey, c.Element.RegValueName, RegistryDataType.MultiSz, string.Join("\r\n", Lines(c.UserInputValue)), c.Element.ClientExtension);
                    break;
                case SettingControlListBox c when c.Element != null:
                    // One value a line: "name=data" lines with explicit names, else values named by
                    // the prefix and their position, or by their own data without a prefix.
                    var index = 0;
                    // With the prefix "Item" and the input "a\nb", this writes the values Item1=a
                    // and Item2=b. With ExplicitValue set, the line "k=v" writes value k with data
                    // v, while "=v" (separator at position 0) is treated like a line without '='.
                    // No input writes nothing.
                    foreach (var line in Lines(c.UserInputValue))
                    {
                        index++;
                        var separator = line.IndexOf('=');
                        var name = c.Element.ExplicitValue && separator > 0 ? line.Substring(0, separator) : c.Element.RegValuePrefix.IsNotEmpty() ? c.Element.RegValuePrefix + index : line;
                        var data = c.Element.ExplicitValue && separator > 0 ? line.Substring(separator + 1) : line;
                        yield return Entry(c.Element.RegKey, name, c.Element.Expandable ? RegistryDataType.ExpandSz : RegistryDataType.Sz, data, c.Element.ClientExtension);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds the removals for a disabled setting: each control with an element deletes its
        /// single named value. A check box or drop-down without a value name deletes nothing, and
        /// list boxes fall outside the switch, so they produce no entry.
        /// </summary>
        private static IEnumerable<AdministrativeTemplateRegistry> ToRegistryDelete(SettingControl control)
        {
            switch (control)
            {
                case SettingControlDecimalTextBox c when c.Element != null:
                    yield return Delete(c.Element.RegKey, c.Element.RegValueName, c.Element.ClientExtension);
                    break;
                case SettingControlLongDecimalTextBox c when c.Element != null:
                    yield return Delete(c.Element.RegKey, c.Element.RegValueName, c.Element.ClientExtension);
                    break;
                case SettingControlTextBox c when c.Element != null:
                    yield return Delete(c.Element.RegKey, c.Element.RegValueName, c.Element.ClientExtension);
                    break;
                case SettingControlComboBox c when c.Element != null:
                    yield return Delete(c.Element.RegKey, c.Element.RegValueName, c.Element.ClientExtension);
                    break;
                case SettingControlCheckBox c when c.Element != null && c.Element.RegValueName != null:
                    yield return Delete(c.Element.RegKey, c.Element.RegValueName, c.Element.ClientExtension);
                    break;
                case SettingControlDropdownList c when c.Element != null && c.Element.RegValueName != null:
                    yield return Delete(c.Element.RegKey, c.Element.RegValueName, c.Element.ClientExtension);
                    break;
                case SettingControlMultiTextBox c when c.Element != null:
                    yield return Delete(c.Element.RegKey, c.Element.RegValueName, c.Element.ClientExtension);
                    break;
            }
        }

        private static IEnumerable<string> Lines(string text)
        {
            // Splits on CRLF or LF and drops empty lines, so "a\r\n\r\nb" gives a and b, and null
            // gives no lines.
            return (text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Maps a stored value to its write according to its type. The Delete type, which
        /// SettingValueMapper assigns when a value has no data, becomes a removal of that value.
        /// </summary>
        private static AdministrativeTemplateRegistry ToRegistry(SettingValue value, string clientExtension)
        {
            switch (value.RegValueType)
            {
                case SettingValueType.ShortDecimal:
                    return Entry(value.RegKey, value.RegValueName, RegistryDataType.Dword, value.RegValue, clientExtension);
                case SettingValueType.LongDecimal:
                    return Entry(value.RegKey, value.RegValueName, RegistryDataType.Qword, value.RegValue, clientExtension);
                case SettingValueType.String:
                    return Entry(value.RegKey, value.RegValueName, RegistryDataType.Sz, value.RegValue, clientExtension);
                default:
                    return Delete(value.RegKey, value.RegValueName, clientExtension);
            }
        }

        /// <summary>
        /// Every write is a Create action. Hive and the configuration fields are left for the
        /// caller to set.
        /// </summary>
        private static AdministrativeTemplateRegistry Entry(string key, string valueName, RegistryDataType dataType, string data, string clientExtension)
        {
            return new AdministrativeTemplateRegistry { Action = RegistryActionType.Create, Key = key, Value = valueName, DataType = dataType, Data = data, ClientExtension = clientExtension };
        }

        private static AdministrativeTemplateRegistry Delete(string key, string valueName, string clientExtension)
        {
            // A removal is marked by the DeleteValue action; its type and data are fixed at Sz and
            // an empty string.
            return new AdministrativeTemplateRegistry { Action = RegistryActionType.DeleteValue, Key = key, Value = valueName, DataType = RegistryDataType.Sz, Data = "", ClientExtension = clientExtension };
        }

        /// <summary>
        /// Copies the five shared configuration fields in one direction. It is used for both models
        /// and for every registry entry, so all of them follow the stored template.
        /// </summary>
        private static void CopyConfigurationSetting(FilteredConfigurationSetting from, FilteredConfigurationSetting to)
        {
            to.Description = from.Description;
            to.Disabled = from.Disabled;
            to.Sequence = from.Sequence;
            to.Filter = from.Filter;
            to.FilterId = from.FilterId;
        }
    }
}
