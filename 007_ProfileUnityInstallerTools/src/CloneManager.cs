/*
 * Copies an object into a new instance of a given type, or onto an existing object, through
 * AutoMapper's static Mapper, creating type maps the first time a pair of runtime types is seen.
 * Every overload follows the same path: look up a map for the exact source and target types,
 * create one if none exists, then call Mapper in a loop that adds a map for each nested type pair
 * reported as missing and tries again. Maps live in the static Mapper configuration, so every
 * CloneManager instance shares them for the life of the process.
 */
using ProfileUnity.Public.Interfaces.Clone;
using System;
using System.Linq;
using AutoMapper;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Installer.Tools
{
    /// <summary>
    /// Holds no state of its own; all map registrations go to the process-wide Mapper.
    /// </summary>
    internal class CloneManager : ICloneManager
    {
        /// <summary>
        /// Each new instance calls CreateMap&lt;User, User&gt; on the shared Mapper before any
        /// MapTo call can run.
        /// </summary>
        public CloneManager()
        {
            RegisterMappings();
        }

        private void RegisterMappings()
        {
            Mapper.CreateMap<User, User>();
        }

        public TTo MapTo<TTo>(object o)
        {
            // The lookup compares exact runtime types, so a map registered for a base class of o
            // does not count; a null o throws NullReferenceException at GetType.
            if (!Mapper.GetAllTypeMaps().Any(map => map.SourceType == o.GetType() && map.DestinationType == typeof(TTo)))
            {
                LogMapping(o.GetType(), typeof(TTo));
                Mapper.CreateMap(o.GetType(), typeof(TTo));
            }

            TTo target;
            bool retry;
            // Each AutoMapperMappingException registers the missing nested type pair and retries.
            // The loop ends when a map succeeds; a failure whose type pair already has a map is
            // rethrown.
            do
            {
                try
                {
                    retry = false;
                    target = Mapper.Map<TTo>(o);
                }
                catch (AutoMapperMappingException exception)
                {
                    // Example: mapping A to B, where a property of A has type C and the matching
                    // property of B has type D, first fails with a context of C to D. No such map
                    // exists, so one is created and the whole Map call repeats. A failure on a
                    // pair that already has a map is not a missing map, so it propagates.
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == exception.Context.SourceType && map.DestinationType == exception.Context.DestinationType))
                        throw;
                    LogMapping(exception.Context.SourceType, exception.Context.DestinationType);
                    Mapper.CreateMap(exception.Context.SourceType, exception.Context.DestinationType);
                    retry = true;
                    // Only satisfies definite assignment; retry is true, so the loop runs again
                    // and overwrites it.
                    target = default(TTo);
                }
            } while (retry);

            return target;
        }

        /// <summary>
        /// Works like MapTo&lt;TTo&gt;(object), except that a top-level map created here passes
        /// attribute to IgnoreReadOnly; an existing map is reused unchanged, whatever attribute is
        /// given.
        /// </summary>
        public TTo MapTo<TTo>(object o, Type attribute)
        {
            if (!Mapper.GetAllTypeMaps().Any(map => map.SourceType == o.GetType() && map.DestinationType == typeof(TTo)))
            {
                LogMapping(o.GetType(), typeof(TTo));
                if (attribute == null)
                    Mapper.CreateMap(o.GetType(), typeof(TTo));
                else
                    Mapper.CreateMap(o.GetType(), typeof(TTo)).IgnoreReadOnly(typeof(TTo), attribute);
            }

            TTo target;
            bool retry;
            do
            {
                try
                {
                    retry = false;
                    target = Mapper.Map<TTo>(o);
                }
                catch (AutoMapperMappingException exception)
                {
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == exception.Context.SourceType && map.DestinationType == exception.Context.DestinationType))
                        throw;
                    LogMapping(exception.Context.SourceType, exception.Context.DestinationType);
                    // Nested maps added during a retry are plain CreateMap calls, with no
                    // IgnoreReadOnly rule from attribute.
                    Mapper.CreateMap(exception.Context.SourceType, exception.Context.DestinationType);
                    retry = true;
                    target = default(TTo);
                }
            } while (retry);

            return target;
        }

        /// <summary>
        /// Maps source onto the given target object instead of creating one, keying the map on both
        /// runtime types; a null for either argument throws NullReferenceException at GetType.
        /// </summary>
        public object MapTo(object source, object target)
        {
            if (!Mapper.GetAllTypeMaps().Any(map => map.SourceType == source.GetType() && map.DestinationType == target.GetType()))
            {
                LogMapping(source.GetType(), target.GetType());
                Mapper.CreateMap(source.GetType(), target.GetType());
            }

            object mapped;
            bool retry;
            do
            {
                try
                {
                    retry = false;
                    mapped = Mapper.Map(source, target);
                }
                catch (AutoMapperMappingException exception)
                {
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == exception.Context.SourceType && map.DestinationType == exception.Context.DestinationType))
                        throw;
                    LogMapping(exception.Context.SourceType, exception.Context.DestinationType);
                    Mapper.CreateMap(exception.Context.SourceType, exception.Context.DestinationType);
                    retry = true;
                    mapped = default(object);
                }
            } while (retry);

            return mapped;
        }

        /// <summary>
        /// Unlike the other overloads, a non-null targetAttributes array recreates the map even
        /// when one exists, so the ignore rules are applied on every call. The ignore rules are
        /// keyed by the target type.
        /// </summary>
        public object MapTo(object source, object target, params Type[] targetAttributes)
        {
            var sourceType = source.GetType();
            var targetType = target.GetType();

            var mapExists = Mapper.GetAllTypeMaps().Any(map => map.SourceType == sourceType && map.DestinationType == targetType);
            // Because targetAttributes is params, a call with no attribute arguments gets an empty
            // array, not null, so the map is still rebuilt through IgnoreReadOnly; only an
            // explicit null reaches the plain CreateMap branch.
            if (!mapExists || targetAttributes != null)
            {
                // Only a newly seen pair is logged; rebuilding an existing map is not.
                if (!mapExists)
                    LogMapping(sourceType, targetType);

                if (targetAttributes == null)
                    Mapper.CreateMap(sourceType, targetType);
                else
                    Mapper.CreateMap(sourceType, targetType).IgnoreReadOnly(targetType, targetAttributes);
            }

            object mapped;
            bool retry;
            do
            {
                try
                {
                    retry = false;
                    mapped = Mapper.Map(source, target);
                }
                catch (AutoMapperMappingException exception)
                {
                    if (Mapper.GetAllTypeMaps().Any(map => map.SourceType == exception.Context.SourceType && map.DestinationType == exception.Context.DestinationType))
                        throw;
                    LogMapping(exception.Context.SourceType, exception.Context.DestinationType);
                    // As in the other overloads, nested maps found during retries get no ignore
                    // rules.
                    Mapper.CreateMap(exception.Context.SourceType, exception.Context.DestinationType);
                    retry = true;
                    mapped = default(object);
                }
            } while (retry);

            return mapped;
        }

        private void LogMapping(Type source, Type target)
        {
        }
    }
}
