using System;
using System.Collections.Generic;
using ProfileUnity.AspNet.Model.FlexDisk.Disk;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.FlexDisk.Disk
{
    /// <summary>
    /// A disk together with the assignees attached to it.
    /// </summary>
    interface IDiskWithAssignees
    {
        List<IAssignee> Assignees { get; set; }
    }

    /// <summary>
    /// A disk linked to a FlexApp package, with its creation and modification times, which may be
    /// unknown.
    /// </summary>
    interface IDiskWithFlexAppPackage
    {
        DateTime? DateCreated { get; set; }
        DateTime? DateLastModified { get; set; }
        FlexAppPackageLiteProxy FlexAppPackage { get; set; }
        
        /// <summary>
        /// Actual size on disk of the base vmdk; if not FlexApp Package, gets if possible...
        /// </summary>
        long FlexAppPackageActualSizeInBytes { get; } 
    }
}
