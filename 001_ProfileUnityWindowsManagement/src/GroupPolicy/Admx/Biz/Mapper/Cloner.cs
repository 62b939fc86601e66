using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Mapper
{
    /// <summary>
    /// Copies setting controls through AutoMapper's static configuration; the static constructor
    /// registers a same-type map for each control type before first use.
    /// </summary>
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
        /// Creates a map from the runtime type when none exists, then retries after creating each
        /// missing nested map that the mapping exception reports. A null argument throws before any
        /// mapping.
        /// </summary>
        public static TTo MapTo<TTo>(object o)
        {
            if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == o.GetType() &&
                    map.DestinationType == typeof(TTo)) == false)
            {

                Mapper.CreateMap(o.GetType(), typeof(TTo));
            }

            // This loop ends on a successful map; a mapping failure that is not a missing map
            // propagates.
            while (true)
            {
                try
                {
                    return Mapper.Map<TTo>(o);
                }
                catch (AutoMapper.AutoMapperMappingException e) when (Mapper.Missing(e) is { } missing)
                {
                    Mapper.CreateMap(missing.SourceType, missing.DestinationType);
                    continue;
                }
            }
        }

        /// <summary>
        /// Copies source into the existing target instance using the runtime types of both, and
        /// returns the mapped object.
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
                catch (AutoMapper.AutoMapperMappingException e) when (Mapper.Missing(e) is { } missing)
                {
                    Mapper.CreateMap(missing.SourceType, missing.DestinationType);
                    continue;
                }
            }
        }

        /// <summary>
        /// Checks for an existing map first, so calling this twice for one type creates only one
        /// map.
        /// </summary>
        public static void Register<T>()
        {
            if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == typeof(T) &&
                    map.DestinationType == typeof(T)) == false)
                Mapper.CreateMap<T, T>();
        }

        /// <summary>
        /// AutoMapper's old static API over its instance configuration: the maps created here are
        /// kept, and the mapper is rebuilt from them after one is added.
        /// </summary>
        private static class Mapper
        {
            private static readonly object _lock = new object();
            private static readonly List<TypeMap> _typeMaps = new List<TypeMap>();
            private static IMapper _mapper;

            public record TypeMap(Type SourceType, Type DestinationType);

            public static IList<TypeMap> GetAllTypeMaps()
            {
                lock (_lock)
                    return _typeMaps.ToList();
            }

            public static void CreateMap<TSource, TDestination>() => CreateMap(typeof(TSource), typeof(TDestination));

            public static void CreateMap(Type sourceType, Type destinationType)
            {
                lock (_lock)
                {
                    _typeMaps.Add(new TypeMap(sourceType, destinationType));
                    _mapper = null;
                }
            }

            private static IMapper Current
            {
                get
                {
                    lock (_lock)
                        return _mapper ??= new MapperConfiguration(cfg => _typeMaps.ForEach(m => cfg.CreateMap(m.SourceType, m.DestinationType))).CreateMapper();
                }
            }

            public static TTo Map<TTo>(object source) => Current.Map<TTo>(source);

            public static object Map(object source, object target) => Current.Map(source, target, source.GetType(), target.GetType());

            /// <summary>
            /// The innermost type pair of a mapping failure, when no map exists for it yet.
            /// </summary>
            public static TypeMap Missing(AutoMapperMappingException exception)
            {
                var innermost = exception;
                while (innermost.InnerException is AutoMapperMappingException inner && inner.Types != null)
                    innermost = inner;
                if (innermost.Types == null)
                    return null;
                var pair = new TypeMap(innermost.Types.Value.SourceType, innermost.Types.Value.DestinationType);
                return GetAllTypeMaps().Contains(pair) ? null : pair;
            }
        }

    }
}
