/*
 * Copies objects through AutoMapper's static Mapper, so every type map created here is
 * process-wide and shared by all instances. Each MapTo overload first looks for a registered map
 * from the runtime source type to the destination type, and creates that map when it is absent,
 * optionally configured through IgnoreReadOnly with attribute types. It then maps in a loop. When
 * AutoMapper fails on a nested type pair that has no map yet, that pair is registered and the
 * whole mapping is tried again. The generic overloads build a new TTo, while the object overloads
 * fill an existing target.
 */
using System;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Clone;
using AutoMapper;

namespace ProfileUnity.Host.Clone
{
    public class CloneManager : ICloneManager
    {
        /// <summary>
        /// Runs on every construction, so each new instance repeats the User-to-User registration
        /// on the shared static configuration.
        /// </summary>
        public CloneManager()
        {
            RegisterMappings();
        }

        private void RegisterMappings()
        {
            Mapper.CreateMap<User, User>();
        }

        /// <summary>
        /// o must not be null, because its runtime type rather than its static type selects the
        /// map, and GetType on null throws NullReferenceException.
        /// </summary>
        public TTo MapTo<TTo>(object o)
        {
            bool typeMapInitiated = Mapper.GetAllTypeMaps().Any(map => map.SourceType == o.GetType() && map.DestinationType == typeof(TTo));
            if (!typeMapInitiated)
            {
                LogMapping(o.GetType(), typeof(TTo));
                Mapper.CreateMap(o.GetType(), typeof(TTo));
            }

            // A mapping exception for a nested type pair that has no map registers that pair
            // from the exception context and the map is retried. Other exceptions propagate, and
            // the method returns only after a successful Map.
            while (true)
            {
                try
                {
                    // Map<TTo> uses the map registered for o's runtime type and returns a newly
                    // created TTo.
                    var destination = Mapper.Map<TTo>(o);
                    return destination;
                }
                catch (AutoMapperMappingException autoMapperMappingException)
                {
                    // If the failing pair already has a map, the failure is not a missing map and
                    // another try would fail the same way, so it is rethrown; this check is what
                    // stops the loop from repeating one pair forever.
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == autoMapperMappingException.Context.SourceType && map.DestinationType == autoMapperMappingException.Context.DestinationType))
                    {
                        throw;
                    }
                    LogMapping(autoMapperMappingException.Context.SourceType, autoMapperMappingException.Context.DestinationType);
                    Mapper.CreateMap(autoMapperMappingException.Context.SourceType, autoMapperMappingException.Context.DestinationType);
                }
            }
        }

        /// <summary>
        /// The attribute type is only used when this call creates the map. If the pair was already
        /// registered, for example by the overload above, the existing map is used unchanged. A
        /// null attribute creates a plain map.
        /// </summary>
        public TTo MapTo<TTo>(object o, Type attribute)
        {
            // Make sure we don't recreate a mapping unnecessarily. It's not that this causes a problem - it just takes time without any benefit.
            bool typeMapInitiated = Mapper.GetAllTypeMaps().Any(map => map.SourceType == o.GetType() && map.DestinationType == typeof(TTo));
            if (!typeMapInitiated)
            {
                LogMapping(o.GetType(), typeof(TTo));
                if (attribute == null)
                {
                    Mapper.CreateMap(o.GetType(), typeof (TTo));
                }
                else
                {
                    Mapper.CreateMap(o.GetType(), typeof(TTo))
                        .IgnoreReadOnly(typeof(TTo), attribute);
                }
            }

            while (true)
            {
                try
                {
                    var destination = Mapper.Map<TTo>(o);
                    return destination;
                }
                catch (AutoMapperMappingException autoMapperMappingException)
                {
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == autoMapperMappingException.Context.SourceType && map.DestinationType == autoMapperMappingException.Context.DestinationType))
                    {
                        throw;
                    }
                    LogMapping(autoMapperMappingException.Context.SourceType, autoMapperMappingException.Context.DestinationType);
                    Mapper.CreateMap(autoMapperMappingException.Context.SourceType, autoMapperMappingException.Context.DestinationType);
                }
            }
        }

        /// <summary>
        /// Maps onto an existing instance, and the map is found by the runtime types of both source
        /// and target, so neither may be null.
        /// </summary>
        public object MapTo(object source, object target)
        {
            bool typeMapInitiated = Mapper.GetAllTypeMaps().Any(map => map.SourceType == source.GetType() && map.DestinationType == target.GetType());
            if (!typeMapInitiated)
            {
                LogMapping(source.GetType(), target.GetType());
                Mapper.CreateMap(source.GetType(), target.GetType());
            }

            while (true)
            {
                try
                {
                    // Map(source, target) writes into target and returns the destination object.
                    var destination = Mapper.Map(source, target);
                    return destination;
                }
                catch (AutoMapperMappingException autoMapperMappingException)
                {
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == autoMapperMappingException.Context.SourceType && map.DestinationType == autoMapperMappingException.Context.DestinationType))
                    {
                        throw;
                    }
                    LogMapping(autoMapperMappingException.Context.SourceType, autoMapperMappingException.Context.DestinationType);
                    Mapper.CreateMap(autoMapperMappingException.Context.SourceType, autoMapperMappingException.Context.DestinationType);
                }
            }
        }

        public object MapTo(object source, object target, params Type[] targetAttributes)
        {
            Type sourceType = source.GetType();
            Type targetType = target.GetType();

            // Make sure we don't recreate a mapping unnecessarily. It's not that this causes a problem - it just takes time without any benefit.
            bool typeMapInitiated = Mapper.GetAllTypeMaps().Any(map => map.SourceType == sourceType && map.DestinationType == targetType);
            // Because targetAttributes is a params array, a call with no attribute arguments
            // passes an empty array rather than null, so the map is created again on every such
            // call; only an explicit null reuses an existing map. The mapping is logged only when
            // the pair is new.
            if (!typeMapInitiated || targetAttributes != null)
            {
                if (!typeMapInitiated) LogMapping(sourceType, targetType);
                if (targetAttributes == null)
                {
                    Mapper.CreateMap(sourceType, targetType);
                }
                else
                {
                    Mapper.CreateMap(sourceType, targetType)
                        .IgnoreReadOnly(targetType, targetAttributes);
                }
            }

            while (true)
            {
                try
                {
                    var destination = Mapper.Map(source, target);
                    return destination;
                }
                catch (AutoMapperMappingException autoMapperMappingException)
                {
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == autoMapperMappingException.Context.SourceType && map.DestinationType == autoMapperMappingException.Context.DestinationType))
                    {
                        throw;
                    }
                    LogMapping(autoMapperMappingException.Context.SourceType, autoMapperMappingException.Context.DestinationType);
                    Mapper.CreateMap(autoMapperMappingException.Context.SourceType, autoMapperMappingException.Context.DestinationType);
                }
            }
        }

        private void LogMapping(Type source, Type target)
        {
        }
    }
}
