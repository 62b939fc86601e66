/*
 * Holds configuration, filter, description and package strings, compares two instances by those
 * five strings, and adds the configuration name to the base text form.
 */
namespace ProfileUnity.Public.Entities
{
    #region Using Directives


    using ProfileUnity.Public.Interfaces.Object;

    #endregion


    public class UpdateConfigWithFlexApp : ProuEntity, ISameAs<UpdateConfigWithFlexApp>
    {
        public string ConfigurationName { get; set; }
        public string FilterName { get; set; }
        public string Description { get; set; }
        public string PackageName { get; set; }
        public string PackageId { get; set; }

        /// <summary>
        /// Null gives false and the same reference gives true; otherwise all five strings must
        /// match case-sensitively, and base-class fields are not compared.
        /// </summary>
        public bool SameAs(UpdateConfigWithFlexApp o)
        {
            if (o == null)
            {
                return false;
            }

            if (this == o)
            {
                return true;
            }

            return this.ConfigurationName == o.ConfigurationName
                   && this.FilterName == o.FilterName
                   && this.Description == o.Description
                   && this.PackageName == o.PackageName
                   && this.PackageId == o.PackageId;

        }

        public override string ToString()
        {
            // For example, a configuration named Sales yields the base text followed by
            // "UpdateConfigWithFlexApp:Sales".
            return base.ToString() + this.GetType().Name + ":" + this.ConfigurationName;
        }
    }
}
