/*
 * Turns a pair of ADMX policy-definition and ADML resource files into one
 * AdministrativeTemplateServerSide for display and editing. The path-based Build deserializes both
 * files and hands off to the object-based Build. That Build runs BuildInternal twice to get a
 * computer copy and a user copy. BuildInternal maps categories, settings, values, controls and
 * elements, links them by id and folds the flat category list into a tree. Each copy is then cut
 * down to its own class type, its ids get the type name as a suffix, empty categories are dropped,
 * and both halves are joined under two artificial root categories. BuildSampleData returns a fixed
 * template built in code, with no file access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Extensions;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Mapper;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Model;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.DataAccess;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Factory
{
    /// <summary>
    /// Holds no state, so calls share nothing and each Build works only from its arguments.
    /// </summary>
    public class AdministrativeTemplateFactory : IAdministrativeTemplateFactory
    {
        /// <summary>
        /// Entry point from disk: both paths must point at existing files, otherwise the method
        /// returns null instead of throwing, so callers must check the result.
        /// </summary>
        public AdministrativeTemplateServerSide Build(string admxFile, string admlFile)
        {
            // A missing ADMX or a missing ADML alone is enough to return null, because a template
            // cannot be built from just one of the two.
            if (!System.IO.File.Exists(admxFile) || !System.IO.File.Exists(admlFile))
                return null;

            var serializer = new AdmxFileSerializer();
            PolicyDefinitions policyDefinitions = serializer.Deserialize(admxFile);

            var admlSerializer = new AdmlFileSerializer();
            PolicyDefinitionResources policyDefinitionResources = admlSerializer.Deserialize(admlFile);

            // Deserialization results go straight into the object-based overload, so both entry
            // points share the same building and splitting logic.
            return Build(policyDefinitions, policyDefinitionResources);
        }

        /// <summary>
        /// Builds separate computer and user views of the same definitions and merges them into one
        /// result. Settings keep the ids they had after mapping, each with a "Computer" or "User"
        /// suffix, so the same policy can appear under both roots without an id clash.
        /// </summary>
        public AdministrativeTemplateServerSide Build(PolicyDefinitions policyDefinitions, PolicyDefinitionResources policyDefinitionResources)
        {
            // BuildInternal is called twice with the same inputs. Each call maps the definitions
            // afresh, so the filtering and id renaming done on one copy below acts on its own
            // result.
            AdministrativeTemplateServerSide computerTemplate = BuildInternal(policyDefinitions, policyDefinitionResources);
            AdministrativeTemplateServerSide userTemplate = BuildInternal(policyDefinitions, policyDefinitionResources);

            // Must run before the Settings filter on the next line. RemoveSettingsThatDontMatch
            // rewrites a reachable setting of class Both to Computer, so that setting then passes
            // the equality test against SettingType.Computer.
            RemoveSettingsThatDontMatch(computerTemplate.Categories, SettingType.Computer);
            computerTemplate.Settings = computerTemplate.Settings.Where(x => x.ClassType == SettingType.Computer).ToList();

            // Same two steps for the user copy. A Both setting found through the tree becomes User
            // here and is kept.
            RemoveSettingsThatDontMatch(userTemplate.Categories, SettingType.User);
            userTemplate.Settings = userTemplate.Settings.Where(x => x.ClassType == SettingType.User).ToList();

            // Runs after the settings are cut down, because only then can a category end up with
            // no settings. It also appends the type name to every category id it visits, so both
            // copies get distinct category ids.
            RemoveEmptyCategories(computerTemplate.Categories, SettingType.Computer);
            RemoveEmptyCategories(userTemplate.Categories, SettingType.User);

            // Keep the pruned trees before userTemplate.Categories is replaced on the next lines,
            // since they become the children of the artificial roots.
            var computerCategories = computerTemplate.Categories;
            var userCategories = userTemplate.Categories;

            // The user copy is reused as the merged result: its own categories are moved under a
            // new root, and the computer settings are appended to its flat Settings list.
            userTemplate.Categories = new List<TemplateCategory>();
            userTemplate.Settings.AddRange(computerTemplate.Settings);

            // A side with no categories left after pruning gets no root node, so a template with
            // only user policies shows just the user root.
            if (computerCategories.Count > 0)
                userTemplate.Categories.Add(new TemplateCategory { Name = Res.ComputerConfig, Artifical = true, Children = computerCategories });

            if (userCategories.Count > 0)
                userTemplate.Categories.Add(new TemplateCategory { Name = Res.UserConfig, Artifical = true, Children = userCategories });

            // AdmxFile and AdmlFile on the result come from the user copy's BuildInternal call,
            // which read them from the same inputs as the computer copy.
            return userTemplate;
        }

        /// <summary>
        /// Returns a fixed tree of categories and settings built in code. Neither path argument is
        /// opened; both are only copied onto the result. Every Id is a fresh GUID, so two calls
        /// never return equal ids.
        /// </summary>
        public AdministrativeTemplateServerSide BuildSampleData(string admxFileNameAndPath, string admlFileNameAndPath)
        {
            // Starts at -1 so the first pre-increment gives 0.
            int index = -1;
            var template = new AdministrativeTemplateServerSide
            {
                AdmxFile = admxFileNameAndPath,
                AdmlFile = admlFileNameAndPath,
                Description = "tiger blood",
                Categories = new List<TemplateCategory>
                {
                    new TemplateCategory
                    {
                        // Sequence numbers follow the order the initializers are evaluated: Root
                        // 0, Category11 1, Category111 2, Category112 3, Category12 4 and
                        // Category2 5.
                        Sequence = ++index,
                        Id = Guid.NewGuid().ToString(),
                        Name = "Root",
                        Settings = new List<TemplateSetting>
                        {
                            new TemplateSetting
                            {
                                // This setting carries one SettingControlStub for each control
                                // kind that AssignElements handles, and the settings below use
                                // State true, false and null to cover all three states.
                                Id = Guid.NewGuid().ToString(),
                                Name = "setting1a",
                                State = true,
                                HelpText = "Lorem ipsum dolor sit amet, consectetur adipiscing elit. Integer laoreet accumsan neque sed molestie. Sed nec sem malesuada nibh scelerisque accumsan. Vivamus malesuada tristique nulla aliquam vulputate. Vestibulum suscipit vel magna vel pharetra. Fusce faucibus est ac placerat suscipit. Vestibulum vitae enim gravida, tincidunt sapien eu, tincidunt leo. Nam mattis lectus mi. Nulla non massa quam. Proin elementum tellus condimentum magna tempor, id tempor massa sollicitudin. Vivamus mollis mi sit amet fermentum ultrices. Aenean varius sem a justo tincidunt mattis. Maecenas quam turpis, consectetur eget risus a, feugiat dignissim velit. Vivamus vestibulum mauris non mi consequat luctus. Cras maximus felis purus.",
                                Controls = new List<SettingControlStub>
                                {
                                    new SettingControlStub
                                    {
                                        // Each stub sets exactly one control property, the form
                                        // AssignElements expects when it calls ToSettingControl to
                                        // get the concrete control back.
                                        Text = new SettingControlText
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            Label = "Text Control"
                                        }
                                    },

                                    new SettingControlStub
                                    {
                                        TextBox = new SettingControlTextBox
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            Label = "TextBox Control"
                                        }
                                    },

                                    new SettingControlStub
                                    {
                                        DecimalTextBox = new SettingControlDecimalTextBox
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            Label = "DecimalTextBox Control"
                                        }
                                    },

                                    new SettingControlStub
                                    {
                                        LongDecimalTextBox = new SettingControlLongDecimalTextBox
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            Label = "LongDecimalTextBox Control"
                                        }
                                    },

                                    new SettingControlStub
                                    {
                                        CheckBox = new SettingControlCheckBox
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            Label = "CheckBox Control"
                                        }
                                    },

                                    new SettingControlStub
                                    {
                                        ComboBox = new SettingControlComboBox
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            Label = "ComboBox Control",
                                            Suggestion = new List<string> { "item1", "item2", "item3" }
                                        }
                                    },

                                    new SettingControlStub
                                    {
                                        DropdownList = new SettingControlDropdownList
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            Label = "DropdownList Control",
                                            Suggestion = new List<string> { "item1", "item2", "item3" }
                                        }
                                    },

                                    new SettingControlStub
                                    {
                                        ListBox = new SettingControlListBox
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            Label = "ListBox Control"
                                        }
                                    },

                                    new SettingControlStub
                                    {
                                        MultiTextBox = new SettingControlMultiTextBox
                                        {
                                            Id = Guid.NewGuid().ToString(),
                                            Label = "MultiTextBox Control"
                                        }
                                    }
                                }
                            },

                            new TemplateSetting
                            {
                                Id = Guid.NewGuid().ToString(),
                                Name = "setting1b",
                                State = false,
                                HelpText = "help1b"
                            },

                            new TemplateSetting
                            {
                                Id = Guid.NewGuid().ToString(),
                                Name = "setting1c",
                                State = null,
                                HelpText = "help1c"
                            },

                            new TemplateSetting
                            {
                                Id = Guid.NewGuid().ToString(),
                                Name = "setting1d",
                                State = true,
                                HelpText = "help1d"
                            },

                            new TemplateSetting
                            {
                                Id = Guid.NewGuid().ToString(),
                                Name = "setting1e",
                                State = true,
                                HelpText = "help1e"
                            },

                            new TemplateSetting
                            {
                                Id = Guid.NewGuid().ToString(),
                                Name = "setting1f",
                                State = true,
                                HelpText = "help1f"
                            },

                            new TemplateSetting
                            {
                                Id = Guid.NewGuid().ToString(),
                                Name = "setting1g",
                                State = true,
                                HelpText = "help1g"
                            }
                        },

                        Children = new List<TemplateCategory>
                        {
                            new TemplateCategory
                            {
                                // Nested two levels below Root, giving a three-level tree with one
                                // leaf pair (Category111, Category112) and one sibling leaf
                                // (Category12).
                                Sequence = ++index,
                                Id = Guid.NewGuid().ToString(),
                                Name = "Category11",
                                Settings = new List<TemplateSetting>
                                {
                                    new TemplateSetting
                                    {
                                        Id = Guid.NewGuid().ToString(),
                                        Name = "setting11a",
                                        State = true,
                                        HelpText = "help11a"
                                    },

                                    new TemplateSetting
                                    {
                                        Id = Guid.NewGuid().ToString(),
                                        Name = "setting11b",
                                        State = true,
                                        HelpText = "help11b"
                                    }
                                },

                                Children = new List<TemplateCategory>
                                {
                                    new TemplateCategory
                                    {
                                        Sequence = ++index,
                                        Id = Guid.NewGuid().ToString(),
                                        Name = "Category111",
                                        Settings = new List<TemplateSetting>
                                        {
                                            new TemplateSetting
                                            {
                                                Id = Guid.NewGuid().ToString(),
                                                Name = "setting111a",
                                                State = true,
                                                HelpText = "help111a"
                                            },

                                            new TemplateSetting
                                            {
                                                Id = Guid.NewGuid().ToString(),
                                                Name = "setting111b",
                                                State = true,
                                                HelpText = "help111b"
                                            }
                                        }
                                    },

                                    new TemplateCategory
                                    {
                                        Sequence = ++index,
                                        Id = Guid.NewGuid().ToString(),
                                        Name = "Category112",
                                        Settings = new List<TemplateSetting>
                                        {
                                            new TemplateSetting
                                            {
                                                Id = Guid.NewGuid().ToString(),
                                                Name = "setting112a",
                                                State = true,
                                                HelpText = "help112a"
                                            }
                                        }
                                    },
                                }

                            },
                             new TemplateCategory
                             {
                                 Sequence = ++index,
                                 Id = Guid.NewGuid().ToString(),
                                 Name = "Category12",
                                 Settings = new List<TemplateSetting>
                                {
                                    new TemplateSetting
                                    {
                                        Id = Guid.NewGuid().ToString(),
                                        Name = "setting12a",
                                        State = true,
                                        HelpText = "help12a"
                                    }
                                }
                             }
                        }
                    },

                    new TemplateCategory
                    {
                        Sequence = ++index,
                        Id = Guid.NewGuid().ToString(),
                        Name = "Category2",
                        Settings = new List<TemplateSetting>
                        {
                            new TemplateSetting
                            {
                                Id = Guid.NewGuid().ToString(),
                                Name = "setting2a",
                                State = true,
                                HelpText = "help2a"
                            }
                        }
                    }
                }
            };

            // No filtering by class type is done here, unlike the Build path.
            return template;
        }

        /// <summary>
        /// Gives every setting its list of presentation controls from the ADML, matched by
        /// presentation key. A setting with no PresentationId or no matching presentation still
        /// gets an empty list, which AssignElements relies on when it loops over Controls.
        /// </summary>
        private static void AssignControls(IEnumerable<TemplateSetting> settings, List<SettingControls> controls)
        {
            foreach (var setting in settings)
            {
                // Both ids go through ParsePresentationKey on the setting side, so
                // "$(presentation.Foo)" on the setting finds a presentation whose Id is "Foo". The
                // first match wins if several share an id.
                var controlsMatch = controls?.FirstOrDefault(x => x.Id == ParsePresentationKey(setting.PresentationId));
                // A null match or null PresentationItems leads to the ?? branch and an empty list,
                // as long as ToSettingControlStubList returns null for null input.
                var items = SettingControlStub.ToSettingControlStubList(controlsMatch?.PresentationItems) ?? new List<SettingControlStub>();

                // Records on the presentation which setting took it; when several settings point
                // at the same presentation, the last one processed is what is left there.
                if (controlsMatch != null)
                    controlsMatch.PolicyId = setting.Id;

                // Each stub goes through MapTo<SettingControlStub>, and the results are stored in
                // a new list on the setting.
                items = items.Select(x => x.MapTo<SettingControlStub>()).ToList();
                setting.Controls = new List<SettingControlStub>(items);
            }
        }

        /// <summary>
        /// Binds each control on each setting to its ADMX element (value type, limits, enum items),
        /// matched by element Id. Needs AssignControls to have run first so that setting.Controls
        /// is set.
        /// </summary>
        private static void AssignElements(IEnumerable<TemplateSetting> settings, List<ControlElements> elementses)
        {
            foreach (var setting in settings)
            {
                // The element group must match on both presentation key and policy id. Keys are
                // normalized on both sides, so the prefixed and bare forms of a key compare equal.
                ControlElements controlElements = elementses?.FirstOrDefault(x => ParsePresentationKey(x.PresentationId) == ParsePresentationKey(setting.PresentationId) && x.PolicyId == setting.Id);

                // A setting with no element group leaves controlElements null, and each lookup
                // below then gives a null Element instead of failing.
                foreach (var item in setting.Controls)
                {
                    var gpPresentationItem = item.ToSettingControl();
                    // Plain text controls only show a label and have no element to bind, so they
                    // are skipped.
                    if (gpPresentationItem is SettingControlText) continue;

                    // Each branch looks up the element by the control's Id and casts it with "as"
                    // to the type that control expects. An element of another type therefore gives
                    // null, not an exception.
                    if (gpPresentationItem is SettingControlDecimalTextBox)
                    {
                        var settingControlSpecific = (SettingControlDecimalTextBox)gpPresentationItem;
                        settingControlSpecific.Element = controlElements?.Elements.FirstOrDefault(x => x.Id == settingControlSpecific.Id) as ControlElementDecimal;
                    }
                    else if (gpPresentationItem is SettingControlLongDecimalTextBox)
                    {
                        var settingControlSpecific = (SettingControlLongDecimalTextBox)gpPresentationItem;
                        settingControlSpecific.Element = controlElements?.Elements.FirstOrDefault(x => x.Id == settingControlSpecific.Id) as ControlElementLongDecimal;
                    }
                    else if (gpPresentationItem is SettingControlTextBox)
                    {
                        var settingControlSpecific = (SettingControlTextBox)gpPresentationItem;
                        settingControlSpecific.Element = controlElements?.Elements.FirstOrDefault(x => x.Id == settingControlSpecific.Id) as ControlElementText;
                    }
                    else if (gpPresentationItem is SettingControlCheckBox)
                    {
                        var settingControlSpecific = (SettingControlCheckBox)gpPresentationItem;
                        settingControlSpecific.Element = controlElements?.Elements.FirstOrDefault(x => x.Id == settingControlSpecific.Id) as ControlElementBoolean;
                    }
                    else if (gpPresentationItem is SettingControlComboBox)
                    {
                        var settingControlSpecific = (SettingControlComboBox)gpPresentationItem;
                        settingControlSpecific.Element = controlElements?.Elements.FirstOrDefault(x => x.Id == settingControlSpecific.Id) as ControlElementText;
                    }
                    else if (gpPresentationItem is SettingControlDropdownList)
                    {
                        var settingControlSpecific = (SettingControlDropdownList)gpPresentationItem;
                        settingControlSpecific.Element = controlElements?.Elements.FirstOrDefault(x => x.Id == settingControlSpecific.Id) as ControlElementEnum;
                        // Dropdown choices come from the enum element's DisplayName values, in
                        // element order, for example items "Low" and "High" give Suggestion
                        // ["Low", "High"]. With no element the list is empty rather than null.
                        settingControlSpecific.Suggestion = settingControlSpecific.Element == null ? new List<string>() : settingControlSpecific.Element.Items.Select(x => x.DisplayName).ToList();
                    }
                    else if (gpPresentationItem is SettingControlListBox)
                    {
                        var settingControlSpecific = (SettingControlListBox)gpPresentationItem;
                        settingControlSpecific.Element = controlElements?.Elements.FirstOrDefault(x => x.Id == settingControlSpecific.Id) as ControlElementList;
                    }
                    else if (gpPresentationItem is SettingControlMultiTextBox)
                    {
                        var settingControlSpecific = (SettingControlMultiTextBox)gpPresentationItem;
                        settingControlSpecific.Element = controlElements?.Elements.FirstOrDefault(x => x.Id == settingControlSpecific.Id) as ControlElementMultiText;
                    }
                    else
                    {
                        // Any control kind not listed above stops the whole build with an
                        // exception that names the type.
                        throw new Exception("unexpected GpPresentationItem=" + gpPresentationItem.GetType().Name);
                    }
                }
            }
        }

        /// <summary>
        /// Fills each category's Settings from the flat list by ParentCategoryId. A setting whose
        /// parent id matches no category is put in no category, but it stays in the flat list that
        /// BuildInternal returns.
        /// </summary>
        private static void AssignSettings(IEnumerable<TemplateCategory> categories, List<TemplateSetting> settings)
        {
            foreach (var category in categories)
            {
                // Where yields the setting objects themselves, so a later change to a setting
                // through a category, such as the id suffixing in RemoveSettingsThatDontMatch,
                // also shows in the flat Settings list.
                List<TemplateSetting> gpPolicies = settings?.Where(x => x.ParentCategoryId == category.Id).ToList();

                // Only a null settings argument reaches the empty-list fallback. A category with
                // no settings already gets an empty list from Where.
                category.Settings = gpPolicies ?? new List<TemplateSetting>();
            }
        }

        /// <summary>
        /// Gives each setting the value entries whose PolicyId equals the setting Id, or an empty
        /// list when none match. Only the first matching entry is used.
        /// </summary>
        private static void AssignValues(IEnumerable<TemplateSetting> settings, List<SettingValues> values)
        {
            foreach (var setting in settings)
            {
                SettingValues valuesMatch = values?.FirstOrDefault(x => x.PolicyId == setting.Id);
                List<SettingValue> items = valuesMatch?.Values;

                setting.Values = items ?? new List<SettingValue>();
            }
        }

        /// <summary>
        /// Runs one full mapping pass. The string table is built first because both the category
        /// and element mappers resolve display strings through it, and settings are mapped last
        /// because they need the category list.
        /// </summary>
        private AdministrativeTemplateServerSide BuildInternal(PolicyDefinitions policyDefinitions, PolicyDefinitionResources policyDefinitionResources)
        {
            // The string table is read from the ADML and passed to the mappers that need display
            // text.
            var stringTableMapper = new GpStringTableMapper();
            GpStringTable stringTable = stringTableMapper.Map(policyDefinitionResources);

            List<TemplateCategory> gpCategories = new TemplateCategoryMapper().Map(policyDefinitions, stringTable);
            List<ControlElements> elements = new ControlElementMapper().Map(policyDefinitions, stringTable);
            List<SettingControls> presentationControls = new SettingControlMapper().Map(policyDefinitionResources);
            List<SettingValues> globalValues = new SettingValueMapper().Map(policyDefinitions);

            // All links below compare ids in the form produced by these mappers. They must be made
            // here, before Build adds the type suffixes to the ids.
            List<TemplateSetting> policies = new TemplateSettingMapper().Map(policyDefinitions, stringTable, gpCategories);

            // Order matters: AssignControls fills setting.Controls, which AssignElements then
            // walks. Settings and values only need the mapped lists and can come first.
            AssignSettings(gpCategories, policies);
            AssignValues(policies, globalValues);
            AssignControls(policies, presentationControls);
            AssignElements(policies, elements);

            var tree = new List<TemplateCategory>();
            // Categories reach the tree through their backslash-separated Path. gpCategories stays
            // flat and still holds every category, including the ones nested under a parent.
            BuildTree(gpCategories, tree, "\\");

            return new AdministrativeTemplateServerSide
            {
                AdmxFile = policyDefinitions.File,
                AdmlFile = policyDefinitionResources.File,
                Categories = tree,
                Settings = policies
            };
        }

        /// <summary>
        /// Nests a flat list of categories by Path. A parent is looked up in flatList, not
        /// treeList, so a child listed before its parent still attaches to the parent object, which
        /// is placed later. The Any checks stop the same Path being added twice if the method runs
        /// again on the same lists.
        /// </summary>
        private static void BuildTree(List<TemplateCategory> flatList, List<TemplateCategory> treeList, string pathSeparator)
        {
            foreach (var item in flatList)
            {
                // A category without a Path cannot be placed, so it goes to the top level.
                if (item.Path == null) //orphan
                {
                    if (!treeList.Any(x => x.Path == item.Path))
                        treeList.Add(item);
                    continue;
                }
                // The parent path is everything before the last separator: "\A\B" has index 2 and
                // parent "\A", while "\A" has index 0 and parent "".
                var index = item.Path.LastIndexOf(pathSeparator, StringComparison.Ordinal);
                var pathToParent = index == -1 ? item.Path : item.Path.Substring(0, index);
                // An empty parent path means the category sits directly under the separator, so it
                // becomes a top-level node.
                if (pathToParent == "") //this is root
                {
                    if (!treeList.Any(x => x.Path == item.Path))
                        treeList.Add(item);
                    continue;
                }

                // If no category has the parent path, the item is added to no node and so does not
                // appear in the returned tree.
                var parent = flatList.FirstOrDefault(x => x.Path == pathToParent);
                if (parent != null && !parent.Children.Any(x => x.Path == item.Path))
                    parent.Children.Add(item);
            }
        }

        /// <summary>
        /// Normalizes presentation references so the prefixed and bare forms compare equal. Null
        /// passes through unchanged.
        /// </summary>
        private static string ParsePresentationKey(string key)
        {
            if (key == null) return null;
            // Removes the "$(presentation." prefix and every ")" in the string, so
            // "$(presentation.Foo)" becomes "Foo". A key without the prefix is returned unchanged.
            if (key.StartsWith("$(presentation."))
                key = key.Replace("$(presentation.", "").Replace(")", "");
            return key;
        }

        /// <summary>
        /// Walks the tree depth first. The type suffix is added to the id of each category visited,
        /// and any category left with no settings and no children is removed.
        /// </summary>
        private static void RemoveEmptyCategories(List<TemplateCategory> templateCategories, SettingType settingType)
        {
            // Removal is deferred to after the loop, since changing a List while foreach walks it
            // throws.
            var toRemove = new List<TemplateCategory>(); //categories with no settings or children
            foreach (var templateCategory in templateCategories)
            {
                // For example id "cat1" becomes "cat1Computer" in the computer copy and "cat1User"
                // in the user copy. Categories removed below still got their suffix first.
                templateCategory.Id = templateCategory.Id + settingType.ToString();
                // Children are handled first, so a parent whose only children were empty is itself
                // empty by the check below and is removed in the same call.
                RemoveEmptyCategories(templateCategory.Children, settingType);
                if (templateCategory.Children.Count == 0 && templateCategory.Settings.Count == 0)
                    toRemove.Add(templateCategory);
            }
            toRemove.ForEach(x => templateCategories.Remove(x));
        }

        /// <summary>
        /// Keeps in each category only the settings for this side or for both. It renames the kept
        /// settings and their controls with a type suffix and stamps the side onto each setting's
        /// ClassType, then recurses into child categories.
        /// </summary>
        private static void RemoveSettingsThatDontMatch(IEnumerable<TemplateCategory> templateCategories, SettingType settingType)
        {
            foreach (var templateCategory in templateCategories)
            {
                // A new filtered list replaces the old one, so settings of the other side drop out
                // of this copy's categories only.
                templateCategory.Settings = templateCategory.Settings.Where(x => x.ClassType == settingType || x.ClassType == SettingType.Both).ToList();
                foreach (var templateSetting in templateCategory.Settings)
                {
                    foreach (var item in templateSetting.Controls)
                    {
                        // Control ids are built from the setting id before it is suffixed: setting
                        // "abc" with control "val" gives "abc--valComputer".
                        var setting = item.ToSettingControl();
                        setting.Id = templateSetting.Id + "--" + setting.Id + settingType.ToString();
                    }
                    // The setting id is suffixed only after its controls are renamed. Doing it
                    // first would put the suffix twice into the control ids.
                    templateSetting.Id = templateSetting.Id + settingType.ToString();
                    // From here on a former Both setting counts as this side only, which is what
                    // the Settings filter in Build checks.
                    templateSetting.ClassType = settingType;
                }
                // Children are handled after the parent's own settings, and the same settingType
                // is passed down the whole tree.
                RemoveSettingsThatDontMatch(templateCategory.Children, settingType);
            }
        }
    }
}
