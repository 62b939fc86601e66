namespace ProfileUnity.Public.Extensions {
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Reflection;
	using ProfileUnity.Public.Utility;

	/// <summary>
	/// Attribute access extensions for classes, fields, and properties
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class AttributeExtensions {
		/// <summary>
		/// Gets a specific value from an attribute
		/// </summary>
		/// <typeparam name="TAttribute">The type of the attribute</typeparam>
		/// <typeparam name="TValue">The type of the value you want back</typeparam>
		/// <param name="type">The object, typically an enum or class, that has the attribute on it</param>
		/// <param name="valueSelector">The value selector, an anonymous method that takes the attribute and translates it into the value</param>
		/// <returns>The value from the selector, or the default value of the sought for type</returns>
		public static TValue GetAttributeValue<TAttribute, TValue>(this Type type, Func<TAttribute, TValue> valueSelector) where TAttribute : Attribute {
			// Only the first matching attribute, inherited ones included, reaches the selector.
			// With none, the selector never runs and the default of TValue comes back, such as
			// null, 0 or false.
			if (!(type.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() is TAttribute att)) {
				return default(TValue);
			}

			return valueSelector(att);
		}

		/// <summary>
		/// Gets an attribute off of a field, returning T or null if not found.
		/// </summary>
		/// <typeparam name="TAttribute">The type of the attribute</typeparam>
		/// <param name="value">The field in which the attribute should be found</param>
		/// <returns>The attribute, or null if not found</returns>
		public static TAttribute GetAttribute<TAttribute>(this FieldInfo value) where TAttribute : Attribute {
			// Subclasses of TAttribute match too, and the first one returned wins. When nothing
			// matches, the cast of null gives null.
			return (TAttribute)value.GetCustomAttributes().FirstOrDefault(x => x is TAttribute);
		}

		/// <summary>
		/// Gets an attribute off of a property, returning T or null if not found.
		/// </summary>
		/// <typeparam name="TAttribute">The type of the attribute</typeparam>
		/// <param name="value">The property in which the attribute should be found</param>
		/// <returns>The attribute, or null if not found</returns>
		public static TAttribute GetAttribute<TAttribute>(this PropertyInfo value) where TAttribute : Attribute {
			// Same rule as the field overload: the first attribute assignable to TAttribute, else
			// null.
			return (TAttribute)value.GetCustomAttributes().FirstOrDefault(x => x is TAttribute);
		}
	}
}
