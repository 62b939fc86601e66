/*
 * Turns each ADMX policy into a template setting placed under a category from the given list, and
 * extends that list in place. A policy whose category id is missing gets an artificial category
 * appended, numbered after the existing ones, so later policies of the same foreign category reuse
 * it. Names, help and supported-on texts are resolved through the string table, and their raw ids
 * are kept beside them.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Model;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Mapper
{
    /// <summary>
    /// Maps the ADMX policies to template settings under their categories; a policy whose category
    /// is defined in another file gets an artificial category added to the list.
    /// </summary>
    public class TemplateSettingMapper
    {
        public List<TemplateSetting> Map(PolicyDefinitions policyDefinitions, GpStringTable stringTable, List<TemplateCategory> categories)
        {
            var settings = new List<TemplateSetting>();
            foreach (var policy in policyDefinitions.Policies)
            {
                // Strips this file's own prefix so the id matches the bare ids of local
                // categories; with target prefix "mine", "mine:Network" becomes "Network", while
                // "windows:System" is kept whole.
                var parentId = TemplateCategoryMapper.LocalName(policy.ParentCategory?.Ref, policyDefinitions);
                var category = categories.FirstOrDefault(x => x.Id == parentId);
                if (category == null)
                {
                    category = TemplateCategoryMapper.Artificial(parentId);
                    category.Sequence = categories.Count;
                    categories.Add(category);
                }

                var supportedOnId = policy.SupportedOn?.Ref;
                // The reference is localized the same way before it is matched against definition
                // names; with no match, the raw reference stands as the text.
                var supportedOn = policyDefinitions.SupportedOn?.Definitions.FirstOrDefault(x => x.Name == TemplateCategoryMapper.LocalName(supportedOnId, policyDefinitions));

                // Path extends the category path, e.g. "\System\Logon" and policy "RunOnce" give
                // "\System\Logon\RunOnce".
                settings.Add(new TemplateSetting
                {
                    Id = policy.Name,
                    Name = stringTable.Resolve(policy.DisplayName),
                    DisplayNameId = GpStringTable.Key(policy.DisplayName),
                    HelpText = stringTable.Resolve(policy.ExplainText),
                    HelpId = GpStringTable.Key(policy.ExplainText),
                    ClassType = ToSettingType(policy.ClassType),
                    ParentCategoryId = category.Id,
                    ParentCategory = category.Name,
                    Path = category.Path + "\\" + policy.Name,
                    PresentationId = policy.Presentation,
                    RegKey = policy.Key,
                    RegValueName = policy.ValueName,
                    SupportedOnId = supportedOnId,
                    SupportedOn = supportedOn == null ? supportedOnId : stringTable.Resolve(supportedOn.DisplayName)
                });
            }
            return settings;
        }

        /// <summary>
        /// Both, and any other value, map to Both.
        /// </summary>
        private static SettingType ToSettingType(PolicyClass policyClass)
        {
            switch (policyClass)
            {
                case PolicyClass.Machine:
                    return SettingType.Computer;
                case PolicyClass.User:
                    return SettingType.User;
                default:
                    return SettingType.Both;
            }
        }
    }
}
