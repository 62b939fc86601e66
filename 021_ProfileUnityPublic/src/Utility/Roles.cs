/*
 * Builds one shared permission tree and derives from it the permission keys an administrator gets
 * by default. Get lazily creates the single Roles instance under _lock. Its constructor reads the
 * five role properties, each of which builds the tree through CreateRoles on first use and returns
 * one fixed child of the root. RolePermissionType.Flatten turns a subtree into hyphen-joined full
 * keys mapped to DefaultValue. The admin list is the union of those keys, minus the hidden
 * configuration entry.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Utility
{
    public class Roles
    {
        /// <summary>
        /// The single instance handed out by Get; it stays null until Get is first read.
        /// </summary>
        private static Roles _roles;
        /// <summary>
        /// Guards both _roles and _rolePermissionType. Get holds this lock while the constructor
        /// runs, and the constructor takes it again through the role properties; Monitor locks are
        /// re-entrant on the same thread, so the nested acquire does not block.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Filled once by the constructor with full keys such as update-configuration and
        /// update-flexdisk-create-udd. The list is mutable and shared by every caller of Get.
        /// </summary>
        public List<string> DefaultAdminPermissions { get; } = new List<string>();

        /// <summary>
        /// Starts empty; the constructor fills only DefaultAdminPermissions.
        /// </summary>
        public List<string> DefaultUserPermissions { get; } = new List<string>();

        /// <summary>
        /// The order of the AddRange calls sets the list order: configuration keys first, then the
        /// filter, ruleset, FlexDisk and inventory keys.
        /// </summary>
        private Roles()
        {

            // Adds update-configuration and every update-configuration-<child> key; only the keys
            // are kept, and the values are discarded.
            DefaultAdminPermissions.AddRange(ConfigurationRoles.Flatten().Keys);

            // The Hidden child's full key is exactly this string, so this keeps only that one
            // configuration permission out of the default admin set.
            DefaultAdminPermissions.Remove("update-configuration-hidden");

           
            // FilterRoles and RulesetRoles have no children, so each adds one key: update-filter
            // and update-ruleset.
            DefaultAdminPermissions.AddRange(FilterRoles.Flatten().Keys);
            DefaultAdminPermissions.AddRange(RulesetRoles.Flatten().Keys);
            // Adds update-flexdisk itself, even though its HasValue is false, plus its eight child
            // keys, such as update-flexdisk-delete-udd.
            DefaultAdminPermissions.AddRange(FlexDiskRoles.Flatten().Keys);
            DefaultAdminPermissions.AddRange(FlexAppInventoryRoles.Flatten().Keys);
        }
        /// <summary>
        /// The null check runs inside the lock, so two threads reading Get at once cannot both
        /// construct an instance.
        /// </summary>
        public static Roles Get
        {
            get
            {
                lock (_lock)
                {
                    if (_roles == null) { _roles = new Roles();  }
                }
                return _roles;
            }
        }

        /// <summary>
        /// Root of the permission tree. It is built by whichever role property is read first and
        /// then reused by all of them.
        /// </summary>
        private RolePermissionType _rolePermissionType;

        public RolePermissionType AllRoles
        {
            get
            {
                lock (_lock)
                {
                    if (_rolePermissionType == null)
                    {
                        _rolePermissionType = CreateRoles();
                    }
                }
                return _rolePermissionType;
            }
        }


        /// <summary>
        /// Relies on CreateRoles putting the configuration node at index 0 of the root's Children.
        /// Reordering that list changes what every index-based property below returns.
        /// </summary>
        public RolePermissionType ConfigurationRoles
        {
            get
            {
                lock (_lock)
                {
                    if (_rolePermissionType == null)
                    {
                        _rolePermissionType = CreateRoles();
                    }
                }
                return _rolePermissionType.Children[0];
            }
        }

        /// <summary>
        /// Index 1: the childless update-filter node.
        /// </summary>
        public RolePermissionType FilterRoles
        {
            get
            {
                lock (_lock)
                {
                    if (_rolePermissionType == null)
                    {
                        _rolePermissionType = CreateRoles();
                    }
                }
                return _rolePermissionType.Children[1];
            }
        }
        /// <summary>
        /// Index 3: the update-flexdisk group node.
        /// </summary>
        public RolePermissionType FlexDiskRoles
        {
            get
            {
                lock (_lock)
                {
                    if (_rolePermissionType == null)
                    {
                        _rolePermissionType = CreateRoles();
                    }
                }
                return _rolePermissionType.Children[3];
            }
        }
        /// <summary>
        /// Index 4: the update-inventory-management group node.
        /// </summary>
        public RolePermissionType FlexAppInventoryRoles
        {
            get
            {
                lock (_lock)
                {
                    if (_rolePermissionType == null)
                    {
                        _rolePermissionType = CreateRoles();
                    }
                }
                return _rolePermissionType.Children[4];
            }
        }

        /// <summary>
        /// Index 2: the childless update-ruleset node.
        /// </summary>
        public RolePermissionType RulesetRoles
        {
            get
            {
                lock (_lock)
                {
                    if (_rolePermissionType == null)
                    {
                        _rolePermissionType = CreateRoles();
                    }
                }
                return _rolePermissionType.Children[2];
            }
        }


        /// <summary>
        /// Builds a fresh tree with a root keyed root, five direct children, and leaves under the
        /// configuration, FlexDisk and inventory groups. Each node gets its parent in the
        /// constructor, because FullKeyName walks upward through parents. Full keys must stay
        /// unique, because Flatten merges them into one dictionary.
        /// </summary>
        private RolePermissionType CreateRoles()
        {
            var rootAccess = new RolePermissionType(null) { DisplayName = "Root", Key = "root" };

            // Children is created empty so that the AddRange below has a list to fill. Each child
            // names configAccess as its parent, so a child keyed drive-mapping gets the full key
            // update-configuration-drive-mapping.
            var configAccess = new RolePermissionType(rootAccess) { DisplayName = "Update Configuration", Key = "update-configuration", Children = new List<RolePermissionType>() };
            configAccess.Children.AddRange(
                new List<RolePermissionType>()
                {
                    new RolePermissionType(configAccess) {DisplayName = "Hidden", Key = "hidden"},
                    new RolePermissionType(configAccess) {DisplayName = "Update Main", Key = "main"},
                    new RolePermissionType(configAccess) { DisplayName = "Update Administrative Template", Key = "administrative-template" },
                    new RolePermissionType(configAccess) { DisplayName = "Update App-V Apps", Key = "appv-app" },
                    new RolePermissionType(configAccess) { DisplayName = "Update AppStream Apps", Key = "appstream-app" },
                    new RolePermissionType(configAccess) {DisplayName = "Update Application Launcher", Key = "application-launcher"},
                    new RolePermissionType(configAccess) { DisplayName = "Update Application Restriction", Key = "application-restriction" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Desktop Start Menu", Key = "desktop-start-menu" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Drive Mapping", Key = "drive-mapping" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Environment Variable", Key = "environment-variable" },
                    new RolePermissionType(configAccess) { DisplayName = "Update File Association", Key = "file-association" },
                    new RolePermissionType(configAccess) { DisplayName = "Update FlexApp One", Key = "flexapp-one" },
                    new RolePermissionType(configAccess) { DisplayName = "Update FlexApp", Key = "flex-app-dia" },
                    new RolePermissionType(configAccess) { DisplayName = "Update FlexApp UIA", Key = "flex-app-uia" },
                    new RolePermissionType(configAccess) {DisplayName = "Update Folder Redirection", Key = "folder-redirection"},
                    new RolePermissionType(configAccess) {DisplayName = "Update INI File", Key = "ini-file"},
                    new RolePermissionType(configAccess) { DisplayName = "Update Internet Explorer", Key = "internet-explorer" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Internet Proxy", Key = "internet-proxy" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Inventory", Key = "inventory" },
                    new RolePermissionType(configAccess) { DisplayName = "Update MAPI Profile", Key = "mapi-profile" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Message Box", Key = "message-box" },
                    new RolePermissionType(configAccess) { DisplayName = "Update MSIX Apps", Key = "msix-app" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Office File Location", Key = "office-file-location" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Office Option", Key = "office-option" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Outlook", Key = "outlook" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Path", Key = "path" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Portability Setting", Key = "portability-setting" },
                    new RolePermissionType(configAccess) { DisplayName = "Update IP Printers", Key = "printerinstall" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Shared Printers", Key = "printer" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Privilege Elevation", Key = "privilege-elevation" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Profile Cleanup", Key = "profile-cleanup" },
                    new RolePermissionType(configAccess) { DisplayName = "Update RDP Client", Key = "rdp-client" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Registry", Key = "registry" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Registry Redirections", Key = "registry-redirection" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Shortcut", Key = "shortcut" },
                    new RolePermissionType(configAccess) { DisplayName = "Update ThinApp", Key = "thin-app" },
                    new RolePermissionType(configAccess) { DisplayName = "Update TimeSync", Key = "time-sync" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Trigger Point", Key = "trigger-point" },
                    new RolePermissionType(configAccess) { DisplayName = "Update User Defined Alias", Key = "user-defined-alias" },
                    new RolePermissionType(configAccess) { DisplayName = "Update User Defined Script", Key = "user-defined-script" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Virtual Disk", Key = "virtual-disk" },
                    new RolePermissionType(configAccess) { DisplayName = "Update Windows Option", Key = "windows-option" },
               });


            // HasValue false marks a grouping node, but this class never reads HasValue, so
            // Flatten still emits update-flexdisk.
            var flexDiskAccess = new RolePermissionType(rootAccess) { Children = new List<RolePermissionType>(), DisplayName = "Update FlexDisk", HasValue = false, Key = "update-flexdisk" };
            flexDiskAccess.Children.AddRange(new List<RolePermissionType>(){
                new RolePermissionType(flexDiskAccess) { DisplayName = "Delete FlexApp", Key = "delete-flexapp-dia" },
                new RolePermissionType(flexDiskAccess) { DisplayName = "Import FlexApp", Key = "import-flexapp-dia" },
                new RolePermissionType(flexDiskAccess) { DisplayName = "Modify FlexApp", Key = "modify-flexapp-dia" },
                new RolePermissionType(flexDiskAccess) { DisplayName = "Create User Data Disk", Key = "create-udd" },
                new RolePermissionType(flexDiskAccess) { DisplayName = "Delete User Data Disk", Key = "delete-udd" },
                new RolePermissionType(flexDiskAccess) { DisplayName = "Import User Data Disk", Key = "import-udd" },
                new RolePermissionType(flexDiskAccess) { DisplayName = "Modify User Data Disk", Key = "modify-udd" },
                new RolePermissionType(flexDiskAccess) { DisplayName = "Manage Connection", Key = "manage-flexdisk-connection" },
            });

            var inventoryAccess = new RolePermissionType(rootAccess) { Children = new List<RolePermissionType>(), DisplayName = "Update Inventory", HasValue = false, Key = "update-inventory-management" };
            inventoryAccess.Children.AddRange(new List<RolePermissionType>(){
                new RolePermissionType(inventoryAccess) { DisplayName = "Import FlexApp", Key = "import-flexapp-inventory" },
                new RolePermissionType(inventoryAccess) { DisplayName = "Disable FlexApp", Key = "disable-flexapp-inventory" },
                new RolePermissionType(inventoryAccess) { DisplayName = "Enable FlexApp", Key = "enable-flexapp-inventory" },
                new RolePermissionType(inventoryAccess) { DisplayName = "Delete FlexApp", Key = "delete-flexapp-inventory" },
            });

            // The root's children are assigned last, after the subtrees are complete. This order
            // fixes the indices: 0 configuration, 1 filter, 2 ruleset, 3 FlexDisk, 4 inventory.
            rootAccess.Children = new List<RolePermissionType>() {
                configAccess,
                new RolePermissionType(rootAccess) {DisplayName = "Update Filter", Key = "update-filter"},
                new RolePermissionType(rootAccess) { DisplayName = "Update Portability Ruleset", Key = "update-ruleset" },
                flexDiskAccess,
                inventoryAccess
            };


            return rootAccess;
        }

        /// <summary>
        /// One node of the permission tree. It knows its parent and its optional children, and its
        /// full key is computed on demand from the chain of parents.
        /// </summary>
        public class RolePermissionType
        {
            /// <summary>
            /// Defaults to true; the FlexDisk and inventory group nodes set it to false.
            /// </summary>
            public bool HasValue { get; set; } = true;

            public RolePermissionType(RolePermissionType parent)
            {
                Parent = parent;
            }

            /// <summary>
            /// Null on leaf nodes; Flatten skips the child walk when it is null.
            /// </summary>
            public List<RolePermissionType> Children { get; set; }
            /// <summary>
            /// Never set in CreateRoles, so every flattened entry maps to false.
            /// </summary>
            public bool DefaultValue { get; set; }
            public string DisplayName { get; set; }

            /// <summary>
            /// Worked example: the Hidden node's parent is update-configuration, whose parent is
            /// root. Root yields null, so the parent yields update-configuration and Hidden yields
            /// update-configuration-hidden.
            /// </summary>
            public string FullKeyName
            {
                get
                {

                    // Only the key root stops the prefixing. A parentless node with any other key
                    // returns that key as it is.
                    if (Key == "root") return null;

                    return Parent?.FullKeyName == null ? Key : $"{Parent.FullKeyName}-{Key}";


                }
            }
            public string Key { get; set; }
            public RolePermissionType Parent { get; set; }

            /// <summary>
            /// Returns this node's full key and the keys of all its descendants, each mapped to
            /// DefaultValue, collected depth-first.
            /// </summary>
            public IDictionary<string, bool> Flatten()
            {
                IDictionary<string, bool> all = new Dictionary<string, bool>();

                var key = FullKeyName;
                // Only keys that pass IsNotEmpty are added; for the root, the key is null.
                if (key.IsNotEmpty())
                    all.Add(key, DefaultValue);


                // Each child's dictionary is merged in turn. Union drops pairs that match in both
                // key and value. If two nodes produced the same full key with different values,
                // ToDictionary would throw ArgumentException.
                if (Children != null)
                    all = Children.Select(child => child.Flatten()).Aggregate(all, (current, merge) => current.Union(merge).ToDictionary(x => x.Key, x => x.Value));

                return all;
            }
        }
    }
}
