/*
 * Adds a filter to the shared setting fields, kept both as an object and as an id, and extends
 * SameAs so derived settings also match on the filter.
 */
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Public.Entities.Modules
{
    public abstract class FilteredConfigurationSetting : ConfigurationSetting, ISameAs<FilteredConfigurationSetting>
    {
        private string _filterId;

        public Filter Filter { get; set; }
        
        public string FilterId
        {
            get
            {
                // A read fills an empty id from the attached Filter and keeps it. A later change
                // of Filter therefore does not alter an id that is already cached.
                if (_filterId.IsEmpty() && Filter != null) { _filterId = Filter.Id; }
                return _filterId;
            }
            set
            {
                // Setting null also detaches the Filter; without this, the getter would refill the
                // id from the Filter on the next read.
                if (value == null)
                {
                    Filter = null;
                }
                _filterId = value;
            }
        }

        public bool SameAs(FilteredConfigurationSetting o)
        {
            if (o == null) { return false;}
            if (ReferenceEquals(this, o)) { return true;}

            // Both the filter objects and FilterId are compared.
            return Compare.SameAs(Filter, o.Filter) && string.Equals(FilterId, o.FilterId) && base.SameAs(o);
        }
    }
}
