/*
 * Copies a FlexApp package's name, working state and Disabled flag into a small snapshot at
 * construction.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Remote
{
    internal class FlexAppPackageAnonymous
    {
        public FlexAppPackageAnonymous(Public.Entities.FlexAppPackage flexAppPackage)
        {
            this.Name = flexAppPackage.Name;
            this.WorkingState = flexAppPackage.WorkingState;
            this.Disabled = flexAppPackage.Disabled;
        }

        public string Name { get; private set; } = "NA";
        public bool Disabled { get; private set; } = false;
        /// <summary>
        /// Unlike the other two properties, this one has a public setter, so it can be changed
        /// after construction.
        /// </summary>
        public FlexAppPackageWorkingState WorkingState { get; set; }
    }
}
