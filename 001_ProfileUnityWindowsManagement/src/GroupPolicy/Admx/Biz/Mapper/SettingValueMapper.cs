/*
 * Builds, for each policy, the registry values it writes when enabled or disabled, each tagged
 * with its category. Single values use the policy's key and value name, while list items are
 * resolved by ToSettingValues, which ControlElementMapper also uses for element values. A Value
 * that carries no data becomes a Delete-type entry.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Mapper
{
    /// <summary>
    /// Maps each policy's enabled and disabled values and lists to the registry values they write.
    /// </summary>
    public class SettingValueMapper
    {
        public List<SettingValues> Map(PolicyDefinitions policyDefinitions)
        {
            // Values are added in a fixed order: enabled value, disabled value, enabled list,
            // disabled list. A policy with none of them still gets an entry with an empty list.
            return policyDefinitions.Policies.Select(policy =>
            {
                var values = new List<SettingValue>();
                if (policy.EnabledValue != null)
                    values.Add(ToSettingValue(policy.EnabledValue, policy.Key, policy.ValueName, SettingValueCategory.EnabledValue));
                if (policy.DisabledValue != null)
                    values.Add(ToSettingValue(policy.DisabledValue, policy.Key, policy.ValueName, SettingValueCategory.DisabledValue));
                values.AddRange(ToSettingValues(policy.EnabledList, policy.Key, SettingValueCategory.EnabledList));
                values.AddRange(ToSettingValues(policy.DisabledList, policy.Key, SettingValueCategory.DisabledList));
                return new SettingValues { PolicyId = policy.Name, Values = values };
            }).ToList();
        }

        /// <summary>
        /// The items of a value list; an item without its own key uses the list's default key, and
        /// that one the policy's key.
        /// </summary>
        internal static List<SettingValue> ToSettingValues(ItemList itemList, string key, SettingValueCategory category)
        {
            // A missing list yields an empty list rather than null, so callers can pass the result
            // straight to AddRange. For example, an item with no key in a list whose default key
            // is "A" is written under "A"; if the list has no default key either, the item uses
            // the key passed in.
            if (itemList == null) return new List<SettingValue>();
            return itemList.Items.Select(x => ToSettingValue(x.Value, x.Key ?? itemList.DefaultKey ?? key, x.ValueName, category)).ToList();
        }

        internal static SettingValue ToSettingValue(Value value, string key, string valueName, SettingValueCategory category)
        {
            var settingValue = new SettingValue { RegKey = key, RegValueName = valueName, ValueCategory = category };
            // The first form present wins, in the order decimal, long decimal, string. A null
            // value, or one with none of these forms, becomes a Delete with no RegValue, which
            // ToRegistry later turns into a removal.
            if (value?.DecimalValue != null)
            {
                settingValue.RegValueType = SettingValueType.ShortDecimal;
                settingValue.RegValue = value.DecimalValue.Value.ToString();
            }
            else if (value?.LongDecimalValue != null)
            {
                settingValue.RegValueType = SettingValueType.LongDecimal;
                settingValue.RegValue = value.LongDecimalValue.Value.ToString();
            }
            else if (value?.String != null)
            {
                settingValue.RegValueType = SettingValueType.String;
                settingValue.RegValue = value.String;
            }
            else
            {
                settingValue.RegValueType = SettingValueType.Delete;
            }
            return settingValue;
        }
    }
}
