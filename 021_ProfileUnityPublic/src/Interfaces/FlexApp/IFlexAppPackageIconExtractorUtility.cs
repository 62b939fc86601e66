using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Cloud;

namespace ProfileUnity.Public.Interfaces.FlexApp
{
    /// <summary>
    /// Reads icons through the supplied cloud manager and credential, so the package icon file may
    /// be in cloud storage.
    /// </summary>
    public interface IFlexAppPackageIconExtractorUtility
    {
        /// <summary>
        /// Get FlexApp icons and PNGs for a list of links from package
        /// </summary>
        /// <param name="packageIcoFile"></param>
        /// <param name="links"></param>
        /// <returns></returns>
        List<IndexIcoPng> GetIconAndPngs(string packageIcoFile, List<Utility.FlexAppPackageUtility.Link> links, ICloudManager cloudManager, CloudCredential cloudCredential);
    }
}
