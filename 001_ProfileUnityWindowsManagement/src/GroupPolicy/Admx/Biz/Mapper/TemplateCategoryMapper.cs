using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Model;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Mapper
{
    /// <summary>
    /// Maps the ADMX categories to flat template categories whose Path ("\Parent\Child", by
    /// category name) places them in the tree. A parent defined in another file gets an artificial
    /// category of its own.
    /// </summary>
    public class TemplateCategoryMapper
    {
        public List<TemplateCategory> Map(PolicyDefinitions policyDefinitions, GpStringTable stringTable)
        {
            var index = 0;
            var categories = policyDefinitions.Categories.Select(x => new TemplateCategory
            {
                Sequence = index++,
                Id = x.Name,
                Name = stringTable.Resolve(x.DisplayName),
                DisplayNameId = GpStringTable.Key(x.DisplayName),
                ParentCategoryId = x.ParentCategory == null ? null : LocalName(x.ParentCategory.Ref, policyDefinitions)
            }).ToList();

            foreach (var parentId in categories.Where(x => x.ParentCategoryId != null).Select(x => x.ParentCategoryId).Distinct().ToList())
            {
                if (categories.All(x => x.Id != parentId))
                    categories.Add(Artificial(parentId));
            }

            foreach (var category in categories)
            {
                category.Path = PathOf(category, categories);
            }

            return categories;
        }

        /// <summary>
        /// A category standing for a parent that this file only references.
        /// </summary>
        internal static TemplateCategory Artificial(string id)
        {
            return new TemplateCategory
            {
                Id = id,
                Name = id?.Substring(id.IndexOf(':') + 1),
                Artifical = true,
                Path = "\\" + id
            };
        }

        /// <summary>
        /// A reference with this file's own target prefix names a local item, so the prefix is
        /// dropped; references into other files keep theirs.
        /// </summary>
        internal static string LocalName(string reference, PolicyDefinitions policyDefinitions)
        {
            if (reference == null) return null;
            var colon = reference.IndexOf(':');
            if (colon < 0) return reference;
            var prefix = reference.Substring(0, colon);
            return prefix == policyDefinitions.PolicyNamespaces?.Target?.Prefix ? reference.Substring(colon + 1) : reference;
        }

        private static string PathOf(TemplateCategory category, List<TemplateCategory> categories)
        {
            var path = "\\" + category.Id;
            var parent = categories.FirstOrDefault(x => x.Id == category.ParentCategoryId);
            // The depth bound stops a parent cycle in a malformed file.
            for (var depth = 0; parent != null && depth < categories.Count; depth++)
            {
                path = "\\" + parent.Id + path;
                parent = categories.FirstOrDefault(x => x.Id == parent.ParentCategoryId);
            }
            return path;
        }
    }
}
