/*
 * Builds a string table from the ADML string entries, keyed by id: null resources give an empty
 * table, entries without an id are skipped, and a repeated id keeps its last value.
 */
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Model;
using ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Mapper
{
    public class GpStringTableMapper
    {
        public GpStringTable Map(PolicyDefinitionResources policyDefinitionResources)
        {
            var table = new GpStringTable();
            foreach (var item in policyDefinitionResources?.Resources?.StringTable ?? new System.Collections.Generic.List<StringTableString>())
            {
                if (item.Id != null)
                    table.Strings[item.Id] = item.Value;
            }
            return table;
        }
    }
}
