using System.Collections.Concurrent;
using Mapster;
using ProfileUnity.Public.Interfaces.Clone;

namespace ProfileUnity.Public.Utility;

public partial class CloneManager : ICloneManager
{
    /// <summary>
    ///     Creates a new destination type and maps the fields and properties from source object into it
    /// </summary>
    /// <typeparam name="TTo">Must contain a parameterless constructors</typeparam>
    /// <returns>Destination type created by mapping the source object</returns>
    public TTo MapTo<TTo>(object o)
    {
        // A null source gives default(TTo), which is null for reference types rather than an empty
        // instance.
        if (o == null) return default;
        // The runtime type of the source is used, so members of a derived type are mapped even
        // when the caller holds a base reference.
        return (TTo)o.Adapt(o.GetType(), typeof(TTo), GetConfig(o.GetType(), typeof(TTo), null));
    }

    /// <summary>
    ///     Creates a new destination type and maps the fields and properties from source object into it, and respecting the
    ///     specific attribute
    /// </summary>
    /// <typeparam name="TTo">Must contain a parameterless constructors</typeparam>
    /// <returns>Destination type created by mapping the source object</returns>
    public TTo MapTo<TTo>(object o, Type attribute)
    {
        if (o == null) return default;
        return (TTo)o.Adapt(o.GetType(), typeof(TTo), GetConfig(o.GetType(), typeof(TTo), new[] { attribute }));
    }

    /// <summary>
    ///     Maps the fields and properties from source object into the target object
    /// </summary>
    /// <param name="source">Source object to map</param>
    /// <param name="target">Target to map fields and properties onto</param>
    /// <returns>Target object after copying the fields and properties from source object</returns>
    public object MapTo(object source, object target)
    {
        // A null source leaves the target untouched and returns it as-is.
        if (source == null) return target;
        ArgumentNullException.ThrowIfNull(target, nameof(target));
        return source.Adapt(target, source.GetType(), target.GetType(), GetConfig(source.GetType(), target.GetType(), null));
    }

    /// <summary>
    ///     Maps the fields and properties from source object into the target object, respecting the specific attribute set
    /// </summary>
    /// <param name="source">Source object to map</param>
    /// <param name="target">Target to map fields and properties onto</param>
    /// <param name="targetAttributes">Attributes that are valid on the target class, if any. One must match to copy the value.</param>
    /// <returns>Target object after copying the fields and properties from source object</returns>
    public object MapTo(object source, object target, params Type[] targetAttributes)
    {
        if (source == null) return target;
        ArgumentNullException.ThrowIfNull(target, nameof(target));
        return source.Adapt(target, source.GetType(), target.GetType(), GetConfig(source.GetType(), target.GetType(), targetAttributes));
    }

    public void Precompile(Type sourceType, Type destinationType)
    {
        ArgumentNullException.ThrowIfNull(sourceType, nameof(sourceType));
        ArgumentNullException.ThrowIfNull(destinationType, nameof(destinationType));
        // Compiling ahead moves the mapping build cost off the first real call; only the shared
        // config is compiled, never the attribute-filtered ones.
        SharedConfig.Compile(sourceType, destinationType);
    }

    private static TypeAdapterConfig BuildSharedConfig()
    {
        var config = new TypeAdapterConfig();
        // Destination members with no setter are skipped so mapping never tries to write read-only
        // properties.
        config.Default.IgnoreMember((member, side) =>
            side == MemberSide.Destination &&
            member.SetterModifier == AccessModifier.None);
        // Null collections on the destination become empty ones, so mapped objects never carry
        // null lists.
        config.Default.AddDestinationTransform(DestinationTransform.EmptyCollectionIfNull);
        return config;
    }

    private static readonly TypeAdapterConfig SharedConfig = BuildSharedConfig();

    /// <summary>
    /// The shared rules, plus: on the key's type pair, only destination members that carry one of
    /// the key's attributes are copied.
    /// </summary>
    private static TypeAdapterConfig BuildAttributeFilteredConfig(ConfigKey key)
    {
        var config = BuildSharedConfig();
        config.ForType(key.Source, key.Destination).IgnoreMember((member, side) =>
            side == MemberSide.Destination &&
            !member.GetCustomAttributes(true).Any(a => key.TargetAttributes.Any(t => t.IsInstanceOfType(a))));
        return config;
    }

    private static readonly ConcurrentDictionary<ConfigKey, TypeAdapterConfig> AttributeFilteredConfigs = new();

    /// <summary>
    /// Cache key for attribute-filtered configs, compared by source, destination and the set of
    /// attributes.
    /// </summary>
    private sealed class ConfigKey : IEquatable<ConfigKey>
    {
        private readonly int _hash;

        public ConfigKey(Type source, Type destination, Type[] targetAttributes)
        {
            Source = source;
            Destination = destination;
            // Attributes are sorted by full name so [A, B] and [B, A] share one cached config; an
            // empty array is stored as null.
            TargetAttributes = targetAttributes == null || targetAttributes.Length == 0
                ? null
                : targetAttributes.OrderBy(t => t.FullName, StringComparer.Ordinal).ToArray();
            // The hash is computed once here because the key is immutable and probed on every
            // filtered mapping.
            var hash = HashCode.Combine(source, destination);
            if (TargetAttributes != null)
                foreach (var attr in TargetAttributes)
                    hash = HashCode.Combine(hash, attr);
            _hash = hash;
        }

        public Type Source { get; }
        public Type Destination { get; }
        public Type[] TargetAttributes { get; }

        public bool Equals(ConfigKey other)
        {
            if (other == null) return false;
            if (Source != other.Source || Destination != other.Destination) return false;
            // Both null means no attribute filter on either side, so the keys match.
            if (TargetAttributes == null) return other.TargetAttributes == null;
            if (other.TargetAttributes == null) return false;
            if (TargetAttributes.Length != other.TargetAttributes.Length) return false;
            // Element-by-element comparison relies on both arrays having been sorted in the
            // constructor.
            for (var i = 0; i < TargetAttributes.Length; i++)
                if (TargetAttributes[i] != other.TargetAttributes[i])
                    return false;
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigKey);
        }

        public override int GetHashCode()
        {
            return _hash;
        }
    }

    private static TypeAdapterConfig GetConfig(Type source, Type destination, Type[] targetAttributes)
    {
        // With no attributes every mapping shares one config, so nothing is added to the cache.
        if (targetAttributes == null || targetAttributes.Length == 0)
            return SharedConfig;

        var key = new ConfigKey(source, destination, targetAttributes);
        // One config per type pair and attribute set; GetOrAdd may run the builder twice under a
        // race but keeps only one result.
        return AttributeFilteredConfigs.GetOrAdd(key, BuildAttributeFilteredConfig);
    }
}
