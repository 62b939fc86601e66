/*
 * Converts the elements of each ADMX policy into control elements that record where and how a
 * control's value is stored in the registry. Policies without elements are left out, element types
 * outside the six handled ones map to null and are dropped, and attribute strings are parsed by
 * ParseBool and ParseULong, so a missing or unparsable attribute takes a fixed default. Boolean
 * and enum elements also carry the values and lists they write, built by SettingValueMapper under
 * the same key as the element. Enum item names are resolved through the string table.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Model;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Mapper
{
    /// <summary>
    /// Maps the elements of each policy (where its controls' values are written) to control
    /// elements. An element without its own key writes under the policy's key; absent attributes
    /// take the ADMX defaults.
    /// </summary>
    public class ControlElementMapper
    {
        public List<ControlElements> Map(PolicyDefinitions policyDefinitions, GpStringTable stringTable)
        {
            // A policy whose elements all map to null still gets an entry, with an empty element
            // list.
            return policyDefinitions.Policies.Where(x => x.Elements.Count > 0).Select(policy => new ControlElements
            {
                PresentationId = policy.Presentation,
                PolicyId = policy.Name,
                Elements = policy.Elements.Select(x => Map(x, policy, stringTable)).Where(x => x != null).ToList()
            }).ToList();
        }

        private static ControlElement Map(ElementBase element, Policy policy, GpStringTable stringTable)
        {
            switch (element)
            {
                case BooleanElement e:
                    // The key is resolved once, so the true and false values and lists default to
                    // the element's key, or to the policy's key when the element has none.
                    // Individual list items may still name their own key.
                    var key = e.Key ?? policy.Key;
                    return new ControlElementBoolean
                    {
                        Id = e.Id, ClientExtension = e.ClientExtension, RegKey = key, RegValueName = e.ValueName,
                        TrueValue = e.TrueValue == null ? null : SettingValueMapper.ToSettingValue(e.TrueValue, key, e.ValueName, SettingValueCategory.ElementValue),
                        FalseValue = e.FalseValue == null ? null : SettingValueMapper.ToSettingValue(e.FalseValue, key, e.ValueName, SettingValueCategory.ElementValue),
                        TrueList = e.TrueList == null ? null : SettingValueMapper.ToSettingValues(e.TrueList, key, SettingValueCategory.ElementList),
                        FalseList = e.FalseList == null ? null : SettingValueMapper.ToSettingValues(e.FalseList, key, SettingValueCategory.ElementList)
                    };
                case DecimalElement e:
                    // Without attributes, a decimal element is optional, ranges from 0 to 9999 and
                    // is stored as a DWORD rather than as text.
                    return new ControlElementDecimal
                    {
                        Id = e.Id, ClientExtension = e.ClientExtension, RegKey = e.Key ?? policy.Key, RegValueName = e.ValueName,
                        Required = ParseBool(e.RequiredAsString, false), MinValue = ParseULong(e.MinValueAsString, 0), MaxValue = ParseULong(e.MaxValueAsString, 9999),
                        StoreAsText = ParseBool(e.StoreAsTextAsString, false), Soft = ParseBool(e.SoftAsString, false)
                    };
                case LongDecimalElement e:
                    // A long decimal element uses the same defaults as a decimal one, including
                    // the maximum of 9999.
                    return new ControlElementLongDecimal
                    {
                        Id = e.Id, ClientExtension = e.ClientExtension, RegKey = e.Key ?? policy.Key, RegValueName = e.ValueName,
                        Required = ParseBool(e.RequiredAsString, false), MinValue = ParseULong(e.MinValueAsString, 0), MaxValue = ParseULong(e.MaxValueAsString, 9999),
                        StoreAsText = ParseBool(e.StoreAsTextAsString, false), Soft = ParseBool(e.SoftAsString, false)
                    };
                case TextElement e:
                    // By default a text element is optional, allows at most 1023 characters and is
                    // not expandable.
                    return new ControlElementText
                    {
                        Id = e.Id, ClientExtension = e.ClientExtension, RegKey = e.Key ?? policy.Key, RegValueName = e.ValueName,
                        Required = ParseBool(e.RequiredAsString, false), MaxLength = ParseULong(e.MaxLengthAsString, 1023),
                        Expandable = ParseBool(e.ExpandableAsString, false), Soft = ParseBool(e.SoftAsString, false)
                    };
                case EnumElement e:
                    var enumKey = e.Key ?? policy.Key;
                    // Each item keeps its display text, resolved through the string table, and the
                    // single value and list it writes when chosen. Items stay in their original
                    // order because a drop-down selection is used as a position in this list.
                    return new ControlElementEnum
                    {
                        Id = e.Id, ClientExtension = e.ClientExtension, RegKey = enumKey, RegValueName = e.ValueName,
                        Required = ParseBool(e.RequiredAsString, false),
                        Items = e.Items.Select(x => new ElementEnumItem
                        {
                            DisplayName = stringTable.Resolve(x.DisplayName),
                            Value = x.Value == null ? null : SettingValueMapper.ToSettingValue(x.Value, enumKey, e.ValueName, SettingValueCategory.ElementValue),
                            ValueList = SettingValueMapper.ToSettingValues(x.ValueList, enumKey, SettingValueCategory.ElementList)
                        }).ToList()
                    };
                case ListElement e:
                    // A list element has no value name; its entries are named by the prefix, or by
                    // their own data, when they are written.
                    return new ControlElementList
                    {
                        Id = e.Id, ClientExtension = e.ClientExtension, RegKey = e.Key ?? policy.Key, RegValuePrefix = e.ValuePrefix,
                        Additive = ParseBool(e.AdditiveAsString, false), Expandable = ParseBool(e.ExpandableAsString, false),
                        ExplicitValue = ParseBool(e.ExplicitValueAsString, false)
                    };
                case MultiTextElement e:
                    // MaxStrings is 0 when the attribute is absent or cannot be parsed.
                    return new ControlElementMultiText
                    {
                        Id = e.Id, ClientExtension = e.ClientExtension, RegKey = e.Key ?? policy.Key, RegValueName = e.ValueName,
                        Required = ParseBool(e.RequiredAsString, false), MaxLength = ParseULong(e.MaxLengthAsString, 1023),
                        MaxStrings = ParseULong(e.MaxStringsAsString, 0), Soft = ParseBool(e.SoftAsString, false)
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Null gives the default. Otherwise only "1" or "true" in any letter case counts as true,
        /// so "0", "yes" or an empty string give false even when the default is true.
        /// </summary>
        internal static bool ParseBool(string value, bool defaultValue)
        {
            return value == null ? defaultValue : value == "1" || value.Equals("true", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null, empty, negative or non-numeric text, or a number beyond ulong's range, gives the
        /// default; for example, "-5" yields the default, not 0.
        /// </summary>
        internal static ulong ParseULong(string value, ulong defaultValue)
        {
            return ulong.TryParse(value, out var result) ? result : defaultValue;
        }
    }
}
