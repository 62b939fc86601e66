/*
 * Turns each ADML presentation into the list of controls shown for its setting, keyed by the
 * presentation id. Each presentation item becomes a typed control whose defaults are parsed from
 * attribute strings, falling back to fixed values when an attribute is absent or unparsable. Item
 * types that are not handled map to null and are removed. Without resources or a presentation
 * table, the result is empty.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Mapper
{
    /// <summary>
    /// Maps the ADML presentations to the controls shown for a setting. A control takes the id of
    /// the element it edits (refId); a text label, which edits none, is numbered by its position.
    /// </summary>
    public class SettingControlMapper
    {
        public List<SettingControls> Map(PolicyDefinitionResources policyDefinitionResources)
        {
            var presentations = policyDefinitionResources?.Resources?.PresentationTable ?? new List<Presentation>();
            // Presentations keep their table order, and one whose items all map to null still
            // appears with an empty list.
            return presentations.Select(presentation => new SettingControls
            {
                Id = presentation.Id,
                PresentationItems = presentation.Items.Select(Map).Where(x => x != null).ToList()
            }).ToList();
        }

        /// <summary>
        /// The index comes from the indexed Select overload and counts every item of the
        /// presentation from zero, not just text labels, so a label placed after two controls gets
        /// the id "text2".
        /// </summary>
        private static SettingControl Map(PresentationElementBase item, int index)
        {
            switch (item)
            {
                case TextPresentationElement e:
                    return new SettingControlText { Id = "text" + index, Label = e.Value };
                case DecimalTextBoxPresentationElement e:
                    // Without attributes, the number defaults to 1 with a spinner that steps by 1;
                    // a non-numeric default also falls back to 1.
                    return new SettingControlDecimalTextBox
                    {
                        Id = e.RefId, Label = e.Value, DefaultValue = ControlElementMapper.ParseULong(e.DefaultValueAsString, 1),
                        Spin = ControlElementMapper.ParseBool(e.SpinAsString, true), SpinStep = ControlElementMapper.ParseULong(e.SpinStepAsString, 1)
                    };
                case LongDecimalTextBoxPresentationElement e:
                    return new SettingControlLongDecimalTextBox
                    {
                        Id = e.RefId, Label = e.Value, DefaultValue = ControlElementMapper.ParseULong(e.DefaultValueAsString, 1),
                        Spin = ControlElementMapper.ParseBool(e.SpinAsString, true), SpinStep = ControlElementMapper.ParseULong(e.SpinStepAsString, 1)
                    };
                case TextBoxPresentationElement e:
                    // The default comes from the element's own value first, then from its default
                    // attribute.
                    return new SettingControlTextBox { Id = e.RefId, Label = e.Label, DefaultValue = e.DefaultValue ?? e.DefaultValueAttribute };
                case CheckBoxPresentationElement e:
                    // The checked state is read from the defaultChecked text, or else from the
                    // default attribute; if neither is present, the box is unchecked.
                    return new SettingControlCheckBox
                    {
                        Id = e.RefId, Label = e.Value,
                        DefaultChecked = ControlElementMapper.ParseBool(e.DefaultCheckedAsString ?? e.DefaultValueAttribute, false)
                    };
                case ComboBoxPresentationElement e:
                    // A missing suggestion list becomes an empty list, so callers can enumerate it
                    // without a null check.
                    return new SettingControlComboBox
                    {
                        Id = e.RefId, Label = e.Label, Default = e.Default, NoSort = ControlElementMapper.ParseBool(e.NoSortAsString, false),
                        Suggestion = e.Suggestion ?? new List<string>()
                    };
                case DropdownListPresentationElement e:
                    // DefaultItem is a zero-based item position and is 0 when absent.
                    return new SettingControlDropdownList
                    {
                        Id = e.RefId, Label = e.Value, NoSort = ControlElementMapper.ParseBool(e.NoSortAsString, false),
                        DefaultItem = ControlElementMapper.ParseULong(e.DefaultItemAsString, 0)
                    };
                case ListBoxPresentationElement e:
                    return new SettingControlListBox { Id = e.RefId, Label = e.Value };
                case MultiTextBoxPresentationElement e:
                    // The box is shown inline and three lines high unless the attributes say
                    // otherwise.
                    return new SettingControlMultiTextBox
                    {
                        Id = e.RefId, Label = e.Value, ShowAsDialog = ControlElementMapper.ParseBool(e.ShowAsDialogAsString, false),
                        DefaultHeight = ControlElementMapper.ParseULong(e.DefaultHeightAsString, 3)
                    };
                default:
                    return null;
            }
        }
    }
}
