/*
 * Deserializes an ADML resource file into PolicyDefinitionResources, using the namespace constant
 * from AdmxFileSerializer; the path overload also records the file path on the result.
 */
using System.IO;
using System.Xml.Serialization;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.DataAccess
{
    /// <summary>
    /// Reads a language resource (ADML) file, which shares the ADMX namespace.
    /// </summary>
    public class AdmlFileSerializer
    {
        /// <summary>
        /// Built once and shared by every call, since constructing an XmlSerializer is costly.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PolicyDefinitionResources), AdmxFileSerializer.PolicyDefinitionsNamespace);

        public PolicyDefinitionResources Deserialize(string file)
        {
            using (var reader = new StreamReader(file))
            {
                var policyDefinitionResources = Deserialize(reader);
                policyDefinitionResources.File = file;
                return policyDefinitionResources;
            }
        }

        /// <summary>
        /// Leaves File unset; only the path overload fills it in.
        /// </summary>
        public PolicyDefinitionResources Deserialize(TextReader reader)
        {
            return (PolicyDefinitionResources)Serializer.Deserialize(reader);
        }
    }
}
