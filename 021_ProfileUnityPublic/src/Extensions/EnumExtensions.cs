namespace ProfileUnity.Public.Extensions {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using ProfileUnity.Public.Attributes;

	/// <summary>
	/// Utilities on enumerations, using reflection
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class EnumExtensions {
		/// <summary>
		/// The first declared member with this value, so a name added for the same value reads the
		/// attributes of the member it stands for.
		/// </summary>
		private static FieldInfo GetDeclaredField(Enum value) {
			return value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.GetValue(null).Equals(value));
		}

		/// <summary>
		/// Gets an enum description
		/// </summary>
		/// <param name="value">The enum field</param>
		/// <returns>The description</returns>
		public static string GetDescription(this Enum value) {
			// Looks up the field by the value's name and reads only attributes declared directly
			// on it. Without one, the plain member name is returned.
			if (!(GetDeclaredField(value).GetCustomAttributes(typeof(EnumDescriptionAttribute), false) is EnumDescriptionAttribute[] attributes) || attributes.Length == 0) {
				return value.ToString();
			}

			return attributes[0].Description;
		}

		/// <summary>
		/// Gets an example string, useful mostly for filenames and paths
		/// </summary>
		/// <param name="value">The enum field</param>
		/// <returns>The example</returns>
		public static string GetExample(this Enum value) {
			if (!(GetDeclaredField(value).GetCustomAttributes(typeof(EnumDescriptionAttribute), false) is EnumDescriptionAttribute[] attributes) || attributes.Length == 0) {
				return value.ToString();
			}

			return attributes[0].Example;
		}

		/// <summary>
		/// Returns an IEnumerable of bit flags for the enum
		/// Returns empty is not a flags enumeration
		/// </summary>
		/// <param name="value">The enumeration value</param>
		/// <returns>List of Enums in use</returns>
		public static IEnumerable<Enum> GetFlags(this Enum value) {
			// Every declared value of the enum, in the order Enum.GetValues returns, feeds the
			// decomposition.
			return value.GetFlags(Enum.GetValues(value.GetType()).Cast<Enum>().ToArray());
		}

		/// <summary>
		/// Gets an enum name
		/// </summary>
		/// <param name="value">The enum value</param>
		/// <returns>Name</returns>
		public static string GetName(this Enum value) {
			// Declared values read their own attribute. Any other value, such as a flag
			// combination, is split into flags and the names are joined.
			if (Enum.IsDefined(value.GetType(), value)) {
				var fieldInfo = GetDeclaredField(value);
				if (fieldInfo == null) {
					return String.Empty;
				}

				if (!(fieldInfo.GetCustomAttributes(typeof(EnumDescriptionAttribute), false) is EnumDescriptionAttribute[] attributes) || attributes.Length == 0) {
					return value.ToString();
				}

				return attributes[0].Name;
			}

			// With A = 1 and B = 2, the undeclared value 3 gives A's name and B's name joined by
			// ", ". If the value cannot be built from declared members, the result is an empty
			// string.
			return String.Join(", ", value.GetFlags().Select(x => x.GetName()).ToArray());
		}

		/// <summary>
		/// Gets an enum name
		/// </summary>
		/// <typeparam name="TEnum">An enum type</typeparam>
		/// <param name="value">The enum value</param>
		/// <returns>Name</returns>
		public static string GetName<TEnum>(this TEnum value) where TEnum : struct, IConvertible {
			// A generic constraint cannot limit TEnum to enums here, so the check happens at run
			// time.
			if (!typeof(TEnum).IsEnum) {
				throw new ArgumentException("TEnum must be an enumerated type");
			}

			var e = value as Enum;
			if (Enum.IsDefined(value.GetType(), value)) {
				var fieldInfo = GetDeclaredField(e);
				if (fieldInfo == null) {
					return String.Empty;
				}

				if (!(fieldInfo.GetCustomAttributes(typeof(EnumDescriptionAttribute), false) is EnumDescriptionAttribute[] attributes) || attributes.Length == 0) {
					return value.ToString(CultureInfo.InvariantCulture);
				}

				return attributes[0].Name;
			}

			// Unlike the non-generic overload, flags marked Disabled are left out of combinations.
			return String.Join(", ", e!.GetFlags().Where(x => !x.IsDisabled()).Select(x => x.GetName()).ToArray());
		}

		/// <summary>
		/// Gets an attribute representing the order in a or list
		/// </summary>
		/// <param name="value">The enum field</param>
		/// <returns>The order</returns>
		public static int GetOrder(this Enum value) {
			if (!(GetDeclaredField(value).GetCustomAttributes(typeof(EnumDescriptionAttribute), false) is EnumDescriptionAttribute[] attributes) || attributes.Length == 0) {
				// 0 when the field has no EnumDescriptionAttribute.
				return 0;
			}

			return attributes[0].Order;
		}

		/// <summary>
		/// Returns whether this enum is disabled for use; most useful in dropdowns
		/// </summary>
		/// <param name="value">The enum field</param>
		/// <returns>True if disabled</returns>
		public static bool IsDisabled(this Enum value) {
			// False when the field has no EnumDescriptionAttribute.
			return GetDeclaredField(value).GetCustomAttributes(typeof(EnumDescriptionAttribute), false) is EnumDescriptionAttribute[] attributes && attributes.Length != 0 && attributes[0].Disabled;
		}

		/// <summary>
		/// Returns a decent looking alternative to the default .ToString() by splitting based on TitleCase or CamelCase
		/// </summary>
		/// <param name="value">The source to use for enhanced formatting</param>
		/// <returns>A more friendly version of the enumeration name</returns>
		public static string ToFriendlyString(this Enum value) {
			var result = new StringBuilder();
			var str = value.ToString();
			var start = 0;
			var end = 0;
			// The loop runs one step past the end to flush the last word. "UserProfile" gives
			// "User Profile", and "ABC" gives "A B C", because every capital starts a new word.
			for (int p = 0; p <= str.Length; p++) {
				if (p == str.Length) {
					result.Append(str.Substring(start, end));
					break;
				}

				if (Char.IsUpper(str[p]) && p > 0) {
					result.Append(str.Substring(start, end) + " ");
					end = 0;
					start = p;
				}

				end++;
			}

			return result.ToString();
		}

		/// <summary>
		/// Try to parse a string to a specific enum type
		/// </summary>
		/// <typeparam name="T">The enum</typeparam>
		/// <param name="theEnum">The enum instance itself</param>
		/// <param name="value">The value we are going to try to convert</param>
		/// <param name="ignoreCase">True to ignore casing when comparing</param>
		/// <param name="result">The object we can assign on</param>
		/// <returns>True if the conversion worked; therefore result will have a value</returns>
		public static bool TryParse<T>(this T theEnum, object value, bool ignoreCase, out T result) {
			// Preset to the given instance, so a failed parse hands it back unchanged.
			result = theEnum;

			// Loop on the name first
			foreach (string name in Enum.GetNames(typeof(T))) {
				if (ignoreCase) {
					if (name.ToLower().Equals(value!.ToString()!.ToLower())) {
						result = (T)Enum.Parse(typeof(T), value.ToString(), true);
						return true;
					}
				} else {
					// Only a string equal to the name matches here. Values of other types fall
					// through to the numeric check.
					if (name.Equals(value)) {
						result = (T)Enum.Parse(typeof(T), value.ToString());
						return true;
					}
				}
			}

			// Loop on the value second
			try {
				if (Enum.IsDefined(typeof(T), Convert.ChangeType(value, Enum.GetUnderlyingType(typeof(T))))) {
					result = (T)Enum.Parse(typeof(T), value.ToString(), ignoreCase);
					return true;
				}
			} catch (FormatException) {
				// A value that is neither a member name nor a number does not parse.
			}

			return false;
		}

		/// <summary>
		/// Greedy decomposition that runs from the last declared value down to the first.
		/// </summary>
		private static IEnumerable<Enum> GetFlags(this Enum value, Enum[] values) {
			ulong bits = Convert.ToUInt64(value);
			var flags = new List<Enum>();

			for (var i = values.Length - 1; i >= 0; i--) {
				ulong mask = Convert.ToUInt64(values[i]);
				// A zero member in first place would match any value, so it is skipped here and
				// handled at the end.
				if (i == 0 && mask == 0L) {
					break;
				}

				if ((bits & mask) == mask) {
					flags.Add(values[i]);
					// Subtracting the mask clears those bits, so a composite member uses up its
					// parts. With Read = 1, Write = 2 and ReadWrite = 3, the value 3 yields only
					// ReadWrite.
					bits -= mask;
				}
			}

			if (bits != 0L) {
				// Leftover bits mean the value cannot be built from declared members, so nothing
				// is returned.
				return Enumerable.Empty<Enum>();
			}

			if (Convert.ToUInt64(value) != 0L) {
				// Reversed so the flags come back in declaration order.
				return flags.Reverse<Enum>();
			}

			// A zero value yields the declared zero member when there is one, and nothing
			// otherwise.
			if (bits == Convert.ToUInt64(value) && values.Length > 0 && Convert.ToUInt64(values[0]) == 0L) {
				return values.Take(1);
			}

			return Enumerable.Empty<Enum>();
		}
	}
}
