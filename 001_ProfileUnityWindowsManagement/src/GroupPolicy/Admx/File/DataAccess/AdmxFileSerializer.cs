/*
 * Deserializes an ADMX policy definition file into PolicyDefinitions. The path overload opens the
 * file, parses it and stores the path in File, while the reader overload only parses.
 */
using System.IO;
using System.Xml.Serialization;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.DataAccess
{
    /// <summary>
    /// Reads a policy definition (ADMX) file. Its elements sit in the policy definitions namespace.
    /// </summary>
    public class AdmxFileSerializer
    {
        /// <summary>
        /// Also used by AdmlFileSerializer, so both kinds of file are read in the same namespace.
        /// </summary>
        public const string PolicyDefinitionsNamespace = "http://schemas.microsoft.com/GroupPolicy/2006/07/PolicyDefinitions";

        /// <summary>
        /// Built once and reused for every file.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PolicyDefinitions), PolicyDefinitionsNamespace);

        public PolicyDefinitions Deserialize(string file)
        {
            using (var reader = new StreamReader(file))
            {
                var policyDefinitions = Deserialize(reader);
                policyDefinitions.File = file;
                return policyDefinitions;
            }
        }

        public PolicyDefinitions Deserialize(TextReader reader)
        {
            return (PolicyDefinitions)Serializer.Deserialize(reader);
        }
    }
}
