/*
 * Holds an environment variable setting (a name, its value and a variable type) with a value
 * comparison.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class EnvironmentVariable : FilteredConfigurationSetting, ISameAs<EnvironmentVariable>
    {
        public string Value { get; set; }
        public string Variable { get; set; }
        public EnvironmentVariableType VariableType { get; set; }

        /// <summary>
        /// Variable names compare case-sensitively here, so "Path" and "PATH" are different
        /// settings. After the three own fields, the filter and shared fields decide the result.
        /// </summary>
        public bool SameAs(EnvironmentVariable o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return Value == o.Value && 
                   Variable == o.Variable && 
                   VariableType == o.VariableType && 
                   base.SameAs(o);
        }
    }
}
