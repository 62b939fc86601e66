/*
 * Copies and converts objects through the process-wide static AutoMapper configuration and creates
 * missing type maps on demand. The static constructor registers same-type maps for each setting
 * control class so those objects can be cloned. Both MapTo overloads add a map for the top-level
 * pair if it is absent, then retry after each failure until it maps or fails for good.
 */
using System.Linq;
using AutoMapper;
using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Mapper
{
    using Mapper = AutoMapper.Mapper;

    internal static class Cloner
    {
        static Cloner()
        {
            Register<SettingControlStub>();
            Register<SettingControlCheckBox>();
            Register<SettingControlComboBox>();
            Register<SettingControlDecimalTextBox>();
            Register<SettingControlDropdownList>();
            Register<SettingControlListBox>();
            Register<SettingControlLongDecimalTextBox>();
            Register<SettingControlMultiTextBox>();
            Register<SettingControlText>();
            Register<SettingControlTextBox>();
        }

        /// <summary>
        /// o must not be null, because its runtime type is what selects the map. For example, a
        /// SettingControlCheckBox passed as object is looked up as SettingControlCheckBox to TTo.
        /// </summary>
        public static TTo MapTo<TTo>(object o)
        {
            if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == o.GetType() &&
                    map.DestinationType == typeof(TTo)) == false)
            {

                Mapper.CreateMap(o.GetType(), typeof(TTo));
            }

            // This loop ends on a successful map; a mapping failure that a new map does not
            // resolve is rethrown.
            while (true)
            {
                try
                {
                    return Mapper.Map<TTo>(o);
                }
                catch (AutoMapper.AutoMapperMappingException e)
                {
                    // If the pair that failed already has a map, adding another would not help, so
                    // the error is rethrown. Otherwise each pass adds one map for a nested pair,
                    // so the loop retries at most once per distinct missing pair.
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == e.Context.SourceType &&
                            map.DestinationType == e.Context.DestinationType))
                        throw;
                    Mapper.CreateMap(e.Context.SourceType, e.Context.DestinationType);
                    continue;
                }
            }
        }

        /// <summary>
        /// Fills the existing target rather than creating a new object. The map is chosen by the
        /// runtime types of both arguments, and the same retry-and-create loop applies.
        /// </summary>
        public static object MapTo(object source, object target)
        {
            if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == source.GetType() &&
                   map.DestinationType == target.GetType()) == false)
            {

                Mapper.CreateMap(source.GetType(), target.GetType());
            }

            while (true)
            {
                try
                {

                    return Mapper.Map(source, target);
                }
                catch (AutoMapper.AutoMapperMappingException e)
                {
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == e.Context.SourceType &&
                            map.DestinationType == e.Context.DestinationType))
                        throw;
                    Mapper.CreateMap(e.Context.SourceType, e.Context.DestinationType);
                    continue;
                }
            }
        }

        public static void Register<T>()
        {
            // Checking first makes repeated registration of the same type a no-op.
            if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == typeof(T) &&
                    map.DestinationType == typeof(T)) == false)
                Mapper.CreateMap<T, T>();
        }

    }
}
