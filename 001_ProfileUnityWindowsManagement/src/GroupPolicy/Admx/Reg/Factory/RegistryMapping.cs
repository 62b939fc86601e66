/*
 * Holds one template setting with its control, its registry items, and optional nullable state,
 * checkbox and dropdown choices that may stay unset.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Reg.Factory
{
    public class RegistryMapping
    {
        public bool? CheckboxState { get; set; }
        public int? DropDropdownListSelection { get; set; }
        /// <summary>
        /// Not initialized here, so it is null until assigned.
        /// </summary>
        public List<AdministrativeTemplateRegistry> RegistryItems { get; set; }
        public TemplateSetting Setting { get; set; }
        public SettingControl SettingControl { get; set; }
        public bool? SettingState { get; set; }
    }
}
