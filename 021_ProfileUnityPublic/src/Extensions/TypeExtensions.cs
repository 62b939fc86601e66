/*
 * Builds dotted search paths from properties marked Searchable, recursing into nested and
 * collection element types so that leaf names get their parent path as a prefix; a property whose
 * type yields no marked fields contributes its own name instead.
 */
using ProfileUnity.Public.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ProfileUnity.Public.Extensions
{
    public static class TypeExtensions
    {
        public static string[] GetSearchFields(this Type value, string prefix = "")
        {
            return value.GetProperties()
                .Where(prop => prop.IsDefined(typeof(SearchableAttribute), false))
                .SelectMany(x =>
                {
                    Type typeToUse = null;
                    var isPrimitive = x.PropertyType.IsPrimitive;
                    var isCollection = x.PropertyType.GetInterfaces()
                        .Any(i => i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(ICollection<>)));

                    string[] embeddedSearch = null;
                    if (isCollection)
                    {
                        // For collections the first generic argument (or an array's element type) is
                        // searched, so List<Address> searches Address.
                        typeToUse = x.PropertyType.IsArray
                            ? x.PropertyType.GetElementType()
                            : x.PropertyType.GetGenericArguments()[0];
                    }
                    else if (!isPrimitive)
                    {
                        typeToUse = x.PropertyType;
                    }

                    var attribute = x.GetAttribute<SearchableAttribute>();
                    // The attribute's Name, when set, replaces the property name in every path
                    // built below it.
                    var name = attribute.Name ?? x.Name;

                    if (typeToUse != null)
                        embeddedSearch = typeToUse.GetSearchFields("{0}.".F(prefix + name));

                    // Example: an Address property of type Location with a searchable City gives
                    // prefix + "Address.City"; a primitive or string property ends as prefix +
                    // "Address".
                    if (embeddedSearch != null && embeddedSearch.Length > 0) return embeddedSearch;
                    return new[] { prefix + name };
                })
                .ToArray();
        }
    }
}
