/*
 * Builds a tree of differences between two object graphs by reflection. InternalGetDifferential
 * walks the public properties of the non-null value's runtime type, skips ignored names and
 * substitutes registered handler results. GetDifference then sorts each value by its declared
 * type: dictionaries are compared by key, other enumerables by index, reference objects
 * recursively, and leaf values by equality. Ignore lists and handlers live on one shared instance,
 * reached through Settings, and are keyed by exact runtime type. A per-thread visiting set breaks
 * reference cycles, and null means no differences.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Utility;

public class Comparer
{
    /// <summary>
    /// A lazily created single instance; Settings, GetDifferential and every registration method go
    /// through it.
    /// </summary>
    private static Comparer? _instance;
    /// <summary>
    /// Keyed by exact runtime type, because lookups use GetType(). Ignoring a property on a base
    /// type therefore has no effect on instances of a derived type.
    /// </summary>
    protected IDictionary<Type, List<string>> IgnoredProperties = new ConcurrentDictionary<Type, List<string>>();
    /// <summary>
    /// For each type, maps a property name to a function of the owning object; its result replaces
    /// the value read by reflection for that property.
    /// </summary>
    protected IDictionary<Type, IDictionary<string, Func<object, object>>> PropertyHandlers = new ConcurrentDictionary<Type, IDictionary<string, Func<object, object>>>();
    private static readonly object _lock = new object();
    /// <summary>
    /// A ThreadStatic field initializer would run only on the first thread, so the set is created
    /// lazily on first use in InternalGetDifferential, giving each thread its own set.
    /// </summary>
    [ThreadStatic]
    private static HashSet<object>? _visiting;

    private Comparer()
    {
    }

    private static Comparer Instance
    {
        get
        {
            lock (_lock)
            {
                // The ??= inside the lock ensures concurrent first calls create a single instance.
                _instance ??= new Comparer();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Used for fluent registration, for example
    /// Comparer.Settings.AddIgnoredProperties&lt;Foo&gt;("Bar").AddPropertyHandler&lt;Foo&gt;(f
    /// =&gt; f.Baz, f =&gt; ...).
    /// </summary>
    public static Comparer Settings => Instance;

    /// <summary>
    /// A non-null indexVal makes the root result an IndexedDifferential labelled with that value.
    /// </summary>
    public static Differential? GetDifferential(object? original, object? updated, string? indexVal = null)
    {
        return Instance.InternalGetDifferential(original, updated, indexVal);
    }

    public Comparer AddIgnoredProperties<TType>(params string[] properties)
    {
        var type = typeof(TType);
        return AddIgnoredProperties(type, new List<string>(properties));
    }

    public Comparer AddIgnoredProperties<TType>(params Expression<Func<TType, object>>[] properties)
    {
        var type = typeof(TType);
        // Each expression is reduced to its property name through GetPropertyInfo; only the name
        // is stored.
        return AddIgnoredProperties(type, properties.Select(p => GetPropertyInfo(p).Name));
    }

    public Comparer AddIgnoredProperties(Type type, params string[] properties)
    {
        return AddIgnoredProperties(type, new List<string>(properties));
    }

    public Comparer AddIgnoredProperties(Type type, IEnumerable<string> properties)
    {
        // Writes go to Instance rather than this; because the constructor is private, both refer
        // to the same object.
        if (!Instance.IgnoredProperties.ContainsKey(type))
        {
            Instance.IgnoredProperties[type] = [];
        }

        var list = Instance.IgnoredProperties[type];
        // Names already on the type's list are not added again, so repeated registration does not
        // change the list.
        list.AddRange(properties.Where(x => !list.Contains(x)));
        return this;
    }

    public Comparer AddPropertyHandler<TType>(Expression<Func<TType, object>> property, Func<TType, object> handler)
    {
        var type = typeof(TType);
        if (!Instance.PropertyHandlers.ContainsKey(type))
        {
            Instance.PropertyHandlers[type] = new ConcurrentDictionary<string, Func<object, object>>();
        }

        var propInfo = GetPropertyInfo(property);
        // The cast back to TType holds because handlers are looked up only for objects whose
        // runtime type is exactly TType.
        Instance.PropertyHandlers[type][propInfo.Name] = o =>
        {
            var typed = (TType)o;
            return handler(typed);
        };
        return this;
    }

    public Comparer AddPropertyHandler(Type type, Expression<Func<object, object>> property, Func<object, object> handler)
    {
        if (!Instance.PropertyHandlers.ContainsKey(type))
        {
            Instance.PropertyHandlers[type] = new ConcurrentDictionary<string, Func<object, object>>();
        }

        // Passing type lets GetPropertyInfo check the property against the given type instead of
        // object.
        var propInfo = GetPropertyInfo(property, type);
        Instance.PropertyHandlers[type][propInfo.Name] = handler;
        return this;
    }

    /// <summary>
    /// The value is replaced only when a handler exists for this object's runtime type and property
    /// name; a null object or name leaves it untouched.
    /// </summary>
    private void ExecuteExternalHandler(object o, string? propertyName, ref object value)
    {
        if (o == null)
        {
            return;
        }

        if (propertyName == null)
        {
            return;
        }

        var handler = GetExternalHandler(o.GetType(), propertyName);
        if (handler != null)
        {
            value = handler(o);
        }
    }

    private Difference? GetDifference(string? propertyName, Type propertyType, object? originalVal, object? updatedVal)
    {
        // Only a declared type of exactly Dictionary<,> or IDictionary<,> is compared by key.
        // Other dictionary types fall through to the enumerable branch and are compared as
        // KeyValuePair items by position.
        if (propertyType.IsGenericType)
        {
            // If the property is dictionary read if from it properly
            if ((propertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>)) || (propertyType.GetGenericTypeDefinition() == typeof(IDictionary<,>)))
            {
                if (propertyType.GetInterface(typeof(IEnumerable<>).FullName!) != null && propertyType != typeof(string))
                {
                    // A null or non-IDictionary value is treated as empty, so a dictionary added
                    // or removed as a whole reports each of its entries as added or removed.
                    var updatedDict = updatedVal as IDictionary ?? new Dictionary<object, object>();
                    var originalDict = originalVal as IDictionary ?? new Dictionary<object, object>();

                    var differentList = new List<Differential>();

                    // Loop through updated/added to catch new items and updated items
                    foreach (var key in updatedDict.Keys)
                    {
                        var updatedItem = updatedDict[key];
                        object? oldItem = null;
                        if (originalDict.Contains(key))
                        {
                            oldItem = originalDict[key];
                        }

                        // The key's text becomes the entry's index. oldItem stays null for a new
                        // key, so its leaf values are reported as Added.
                        var differential = InternalGetDifferential(oldItem, updatedItem, key.ToString());
                        if (differential != null && differential.Differences.Count != 0)
                        {
                            differentList.Add(differential);
                        }
                    }

                    // Loop through original dictionary to catch items no longer exists in updated
                    foreach (var key in originalDict.Keys)
                    {
                        var original = originalDict[key];
                        // This second pass handles only keys missing from updated; keys present on
                        // both sides were already compared in the first pass.
                        if (!updatedDict.Contains(key))
                        {
                            var differential = InternalGetDifferential(original, null, key.ToString());
                            if (differential != null && differential.Differences.Count != 0)
                            {
                                differentList.Add(differential);
                            }
                        }
                    }
                    if (differentList.Count == 0) return null;

                    // NewCount and OldCount are full entry counts, while Differentials holds only
                    // the entries that changed.
                    var diff = new DifferenceList()
                    {
                        Name = propertyName,
                        Type = propertyType,
                        IsList = true,
                        NewCount = updatedDict.Count,
                        OldCount = originalDict.Count,
                        Differentials = differentList
                    };

                    return diff;
                }
            }
        }

        // If the property is an list read if from it properly
        if ((propertyType.GetInterface(typeof(IEnumerable<>).FullName!) != null || (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(IEnumerable<>))) && propertyType != typeof(string))
        {
            // Null enumerables are treated as empty, and items are paired by position, not
            // identity. Example: [a,b] against [x,a,b] gives index 0 a→x, index 1 b→a and index 2
            // b Added.
            var updated = (updatedVal as IEnumerable)?.Cast<object?>();
            var original = (originalVal as IEnumerable)?.Cast<object?>();
            var updatedList = updated == null ? new List<object?>() : new List<object?>(updated);
            var originalList = original == null ? new List<object?>() : new List<object?>(original);

            var updatedArray = new object?[updatedList.Count];
            var originalArray = new object?[originalList.Count];
            updatedList.CopyTo(updatedArray, 0);
            originalList.CopyTo(originalArray, 0);

            // The loop runs to the longer length; the shorter side supplies null, which yields
            // Added or Removed results for the extra items.
            var total = Math.Max(updatedArray.Length, originalArray.Length);
            var differentList = new List<Differential>();
            for (var x = 0; x < total; x++)
            {
                // We allow this as we do not know what the element type is
                var differential = InternalGetDifferential(
                    (x < originalArray.Length ? originalArray[x] : null)!,
                    (x < updatedArray.Length ? updatedArray[x] : null)!,
                    x.ToString());
                if (differential != null && differential.Differences.Count != 0)
                {
                    differentList.Add(differential);
                }
            }
            if (differentList.Count == 0) return null;

            var diff = new DifferenceList
            {
                Name = propertyName,
                Type = propertyType,
                IsList = true,
                NewCount = updatedArray.Length,
                OldCount = originalArray.Length,
                Differentials = differentList
            };

            return diff;
        }

        // If the property is an object, get differential
        if (!propertyType.IsPrimitive && !propertyType.IsValueType && propertyType != typeof(string))
        {
            var differential = InternalGetDifferential(originalVal!, updatedVal);
            if (differential == null)
                return null;
            var diff = new DifferenceObject()
            {
                Name = propertyName,
                Type = propertyType,
                Differential = differential
            };

            return diff;
        }

        // If the property is a primitive, compare numerically if possible
        if (updatedVal == originalVal)
        {
            return null;
        }

        // If both are convertible to primitives, check intrinsic equality
        if (updatedVal != null && originalVal != null && ValueEquality(updatedVal, originalVal))
        {
            return null;
        }

        // We now know they are different unless one value is null.
        // We have to determine which is null to properly track modification type.
        var modificationType =
                               (originalVal != null && updatedVal != null ? ObjectModificationType.Updated :
                                   originalVal == null ? ObjectModificationType.Added : ObjectModificationType.Removed);
        var result = new DifferenceItem()
        {
            Name = propertyName,
            Type = propertyType,
            NewValue = updatedVal?.ToString(),
            OldValue = originalVal?.ToString(),
            ObjectModificationType = modificationType
        };
        return result;
    }

    private Func<object, object>? GetExternalHandler(Type type, string propertyName)
    {
        if (!PropertyHandlers.ContainsKey(type))
        {
            return null;
        }

        var propertyHandlers = PropertyHandlers[type];
        if (!propertyHandlers.ContainsKey(propertyName))
        {
            return null;
        }

        var handler = propertyHandlers[propertyName];
        return handler;
    }

    private PropertyInfo GetPropertyInfo<TType>(Expression<Func<TType, object>> property, Type? type = null)
    {
        if (type == null)
        {
            type = typeof(TType);
        }

        // The compiler wraps value-type property access in a Convert to object, for example p =>
        // p.Id with an int Id, so that wrapper is removed to reach the member.
        var member = property.Body is UnaryExpression { NodeType: ExpressionType.Convert } unary ? unary.Operand : property.Body;
        if (member is not MemberExpression body)
        {
            throw new ArgumentException($"Expression '{property}' refers to a method, not a property.");
        }

        if (body.Member is not PropertyInfo info)
        {
            throw new ArgumentException($"Expression '{property}' refers to a field, not a property.");
        }

        // A property is rejected when its reflected type is neither the target type nor one of
        // that type's base classes.
        if (info.ReflectedType != null && type != info.ReflectedType && !type.IsSubclassOf(info.ReflectedType))
        {
            throw new ArgumentException($"Expresion '{property}' refers to a property that is not from type {type}.");
        }

        return info;
    }

    private static bool ValueEquality(object val1, object val2)
    {
        // Values that are not IConvertible, such as Guid, TimeSpan or structs, are compared with Equals.
        if (val1 is not IConvertible || val2 is not IConvertible)
        {
            return val1.Equals(val2);
        }

        // val2 is converted to val1's type, so int 5 and long 5 compare equal. If ChangeType
        // cannot convert, for example "abc" to an int, its exception propagates.
        var val2Converted = Convert.ChangeType(val2, val1.GetType());
        var result = val1.Equals(val2Converted);
        return result;
    }

    private Differential? InternalGetDifferential(object? original, object? updated, string? indexVal = null)
    {
        // The index labels this result when it is an entry of a parent dictionary or list.
        Differential differential = indexVal != null ? new IndexedDifferential(original, updated, indexVal) : new Differential(original, updated);

        // Two nulls give no differential at all.
        if (updated == null && original == null) return null;

        // Get the type from what ever value is non-null
        var type = updated != null ? updated.GetType() : original!.GetType();

        // If the type is not a primitive, grab the properties to compare
        var properties = type.GetProperties();
        // Types with public properties, other than string, are walked property by property. Types
        // with none are compared directly in the else branch.
        if (properties.Length != 0 && type != typeof(string))
        {
            // Ignored names are looked up by exact runtime type.
            var ignoredFields = IgnoredProperties.ContainsKey(type) ? IgnoredProperties[type] : [];

            // Get values for each property
            var info = properties.Where(p => !ignoredFields.Contains(p.Name)).ToList();
            _visiting ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
            // If either object is already being compared higher up this thread's call stack, the
            // cycle is cut off and reported as no difference.
            if ((original != null && _visiting.Contains(original)) || (updated != null && _visiting.Contains(updated)))
            {
                return null;
            }
            // The flags record which entries this call added, so the finally block removes only
            // those and leaves entries added by outer calls in place.
            var addedOriginal = original != null && _visiting.Add(original);
            var addedUpdated = updated != null && _visiting.Add(updated);
            try
            {
                for ( var i = 0; i < info.Count; i++ )
                {
                    var prop = info[i];
                    // Values are read by property name; a side that is null gives null.
                    var updatedVal = updated?.GetPropertyValueByString(prop.Name);
                    var originalVal = original?.GetPropertyValueByString(prop.Name);
                    // Handlers run after the reflective read, each looked up by its own object's
                    // runtime type.
                    ExecuteExternalHandler(updated!, prop.Name, ref updatedVal);
                    ExecuteExternalHandler(original!, prop.Name, ref originalVal);

                    // The declared property type, not the runtime type of the value, decides
                    // whether the value is treated as a dictionary, list, object or leaf.
                    var difference = GetDifference(prop.Name, prop.PropertyType, originalVal, updatedVal);
                    if (difference != null)
                        differential.Differences.Add(difference);
                }
            }
            finally
            {
                if (addedOriginal) _visiting.Remove(original!);
                if (addedUpdated) _visiting.Remove(updated!);
            }
        }
        // Otherwise compare the values directly (Primitives don't have properties)
        else
        {
            // A leaf with no properties is compared directly, so its Difference has a null Name.
            var difference = GetDifference(null, type, original, updated);
            if (difference != null)
                differential.Differences.Add(difference);
        }

        // Return the differential if there is any, null if none.
        return differential.Differences.Count != 0 ? differential : null;
    }

    /// <summary>
    /// The base node of the result tree; Name is the property name, or null for a directly compared
    /// leaf.
    /// </summary>
    public class Difference
    {
        public string? Name { get; set; }
        public Type? Type { get; set; }
    }

    /// <summary>
    /// Describes a leaf change by which side is null: both present, only updated present, or only
    /// original present.
    /// </summary>
    public enum ObjectModificationType
    {
        Updated,
        Added,
        Removed,
    }

    public class DifferenceItem : Difference
    {
        public object? NewValue { get; set; }
        public ObjectModificationType ObjectModificationType { get; set; }
        public object? OldValue { get; set; }
    }

    /// <summary>
    /// The node for a changed dictionary or enumerable, with full element counts and one child
    /// differential per changed element.
    /// </summary>
    public class DifferenceList : Difference
    {
        public bool IsList { get; set; }
        public int NewCount { get; set; }
        public int OldCount { get; set; }
        public List<Differential> Differentials { get; set; } = [];
    }

    /// <summary>
    /// The node for a changed nested reference-type property.
    /// </summary>
    public class DifferenceObject : Difference
    {
        public Differential? Differential { get; set; }
    }

    /// <summary>
    /// Holds the differences found between one original/updated pair, plus each side's runtime
    /// type, which is null for a null side.
    /// </summary>
    public class Differential
    {
        public Differential(object? original, object? updated)
        {
            this.OriginalType = original?.GetType();
            this.UpdatedType = updated?.GetType();
        }

        public List<Difference> Differences { get; set; } = [];

        public Type? OriginalType { get; }

        public Type? UpdatedType { get; }
    }

    /// <summary>
    /// A differential for a collection element; Index holds the dictionary key text or the list
    /// position.
    /// </summary>
    public class IndexedDifferential : Differential
    {
        public IndexedDifferential(object? original, object? updated, string index) :
            base(original, updated)
        {
            this.Index = index;
        }

        public string Index { get; set; }
    }
}
