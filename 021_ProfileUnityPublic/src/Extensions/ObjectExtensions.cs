/*
 * Gathers general object helpers: reflection lookups by property name, type ancestry and assembly
 * checks, enum parsing, byte and XML serialization, JSON and YAML output, and mapping between
 * objects. Mapping, JSON and YAML work goes to three static managers, which start as null and must
 * be installed through the setters before use. MapTo and MapFrom check their manager and throw
 * with a message. ToJson, ToYaml and GetDifference, which ends in ToJson, throw
 * NullReferenceException from the null manager. The managers are shared process-wide, so setting
 * one replaces it for every caller.
 */
using System.Dynamic;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Serialization;
using ProfileUnity.Public.Interfaces.Clone;
using ProfileUnity.Public.Interfaces.Serializer;
using ProfileUnity.Public.Utility;

#pragma warning disable ReSharper disable All

namespace ProfileUnity.Public.Extensions
{
    public static partial class ObjectExtensions
    {
        /// <summary>
        /// Used by every mapping method; null until SetCloneManager runs.
        /// </summary>
        static ICloneManager? _cloneManager;
        static IYamlSerializerManager? _yamlSerializerManager;
        static IJsonSerializerManager? _jsonSerializerManager;

        public static string? GetDifference(
                this object updated,
                object original
            )
        {
            // Original comes first here even though the extension receiver is the updated object;
            // a null result from the comparer yields null instead of JSON.
            var diffs = Comparer.GetDifferential(
                    original,
                    updated
                );

            return diffs?.ToJson();
        }

        public static object? GetPropertyValueByString(
                this object o,
                string propertyName
            )
        {
            // IgnoreCase lets "name" find Name; if two public instance properties differ only by
            // case, the lookup throws AmbiguousMatchException.
            PropertyInfo? property = o.GetType()
                                      .GetProperty(
                                              propertyName,
                                              BindingFlags.Public
                                            | BindingFlags.Instance
                                            | BindingFlags.IgnoreCase
                                          );

            if (property == null) throw new Exceptions.ObjectException($"Property not found: {propertyName}");

            return property.GetValue(o,
                                     null);
        }

        public static TType? GetPropertyValueByString<TType>(
                this object o,
                string propertyName
            )
        {
            // Same case-insensitive lookup as the untyped overload; the value is cast directly, so
            // a value of another type throws InvalidCastException.
            return
                (TType?) o.GetType()
                          .GetProperty(
                                  propertyName,
                                  BindingFlags.Public
                                | BindingFlags.Instance
                                | BindingFlags.IgnoreCase
                              )!
                          .GetValue(o,
                                    null);
        }

        public static bool HasProperty(
                this object value,
                string property
            )
        {
            // Unlike the lookups above, this one is case-sensitive and also matches static public
            // properties, so it can disagree with GetPropertyValueByString for names that differ
            // in case.
            return value.GetType()
                        .GetProperty(property)
                  != null;
        }

        public static bool InAssembly(
                this object o,
                Assembly assembly
            )
        {
            // Uses the runtime type, so a value held through a base-class reference is judged by
            // the assembly of its actual class.
            var objAssembly = o.GetType()
                               .Assembly;

            return assembly.Equals(objAssembly);
        }

        public static bool IsDerivativeOf(
                this Type t,
                Type typeToCompare
            )
        {
            if (t == null) throw new NullReferenceException();
            // Walks the BaseType chain recursively and counts only strict base classes: a type is
            // not its own derivative, and interfaces never match. For class B : A, checking B
            // against object looks at A, then at A's base object, and returns true; object itself
            // has no base and returns false.
            if (t.BaseType == null) return false;

            return t.BaseType == typeToCompare || t.BaseType.IsDerivativeOf(typeToCompare);
        }

        public static object MapFrom(
                this object target,
                object source
            )
        {
            // Passes source and target to the clone manager in that order, the reverse of the
            // receiver-first MapTo overloads, and returns the receiver for chaining.
            if (_cloneManager == null) throw new NullReferenceException("CloneManager has not been set.");
            _cloneManager.MapTo(source,
                                target);

            return target;
        }

        public static T? MapTo<T>(
                this object source
            )
        {
            if (_cloneManager == null) throw new NullReferenceException("CloneManager has not been set.");
            var output = _cloneManager.MapTo<T>(source);

            return output;
        }

        public static object MapTo(
                this ExpandoObject source,
                object target
            )
        {
            if (_cloneManager == null) throw new NullReferenceException("CloneManager has not been set.");

            return _cloneManager.MapTo(source,
                                       target);
        }

        public static object MapTo(
                this object source,
                object target
            )
        {
            if (_cloneManager == null) throw new NullReferenceException("CloneManager has not been set.");

            return _cloneManager.MapTo(source,
                                       target);
        }

        public static object MapTo(
                this object source,
                object target,
                params Type[] targetAttributes
            )
        {
            if (_cloneManager == null) throw new NullReferenceException("CloneManager has not been set.");

            return _cloneManager.MapTo(source,
                                       target,
                                       targetAttributes);
        }

        public static TEnum? ParseEnum<TEnum>(
                this object value
            )
            where TEnum : struct
        {
            if (value == null) return null;
            // Parsing goes through ToString and ignores case. IsDefined then rejects numeric text
            // that parses but names no member. For an enum with values 0 and 1, "5" gives null
            // rather than (TEnum)5.
            if (Enum.TryParse(value.ToString(),
                              true,
                              out TEnum enumValue)                    && Enum.IsDefined(typeof(TEnum),
                enumValue)) return enumValue;
            return null;
        }

        public static void SetCloneManager(
                ICloneManager cloneManager
            )
        {
            _cloneManager = cloneManager;
        }

        public static ICloneManager? GetCloneManager()
        {
            return _cloneManager;
        }

        public static void SetJsonSerializerManager(
                IJsonSerializerManager jsonSerializerManager
            )
        {
            _jsonSerializerManager = jsonSerializerManager;
        }

        public static void SetYamlSerializerManager(
                IYamlSerializerManager yamlSerializerManager
            )
        {
            _yamlSerializerManager = yamlSerializerManager;
        }

        public static void ToBinaryFile(
                this object o,
                string filename
            )
        {
            // The file holds ToBytes output, so for a non-string object it contains compact
            // camelCase JSON in UTF-8.
            byte[] serializedObj = o.ToBytes()!;

            File.WriteAllBytes(filename,
                               serializedObj);
        }

        public static byte[]? ToBytes(
                this object? o,
                System.Text.Encoding? encoding = null
            )
        {
            if (o == null) return null;

            // A string is encoded with the given encoding, or UTF-8 when none is given. Any other
            // object ignores encoding: it is serialized with System.Text.Json to unindented
            // camelCase JSON, which is then encoded as UTF-8.
            switch (o)
            {
                case string str when encoding != null:
                    return encoding.GetBytes(str);
                case string str:
                    return System.Text.Encoding.UTF8.GetBytes(str);
                default:
                {
                    var jss = new JsonSerializerOptions
                              {
                                  WriteIndented       = false,
                                  PropertyNamingPolicy
                                      = JsonNamingPolicy
                                      .CamelCase
                              };

                    var json = JsonSerializer.Serialize(o,
                                                        jss);

                    return System.Text.Encoding.UTF8.GetBytes(json);
                }
            }
        }

        public static string? ToJson(
                this object o,
                bool indent = true,
                bool iso8601DateFormat = true,
                bool dashedNames = false,
                bool onlyWritable = false,
                params Type[] attributes
            )
        {
            return _jsonSerializerManager!.Serialize(o,
                                                     indent,
                                                     iso8601DateFormat,
                                                     dashedNames,
                                                     onlyWritable,
                                                     attributes);
        }
        
        public static string? ToJson(
            this object o,
            params Type[] attributes
        )
        {
            // Fixed settings: indented output, ISO 8601 dates, undashed names and all properties,
            // with only the attribute filter left to the caller. A call like o.ToJson(typeof(X))
            // binds here because a Type cannot fill the bool parameters of the overload above.
            return _jsonSerializerManager!.Serialize(o,
                                                     true,
                                                     true,
                                                     false,
                                                     false,
                                                     attributes);
        }

        public static string? ToJson<TInterface>(
                this object o,
                bool indent = true,
                bool iso8601DateFormat = true,
                bool dashedNames = false,
                bool onlyWritable = false,
                params Type[] attributes
            )
        {
            return _jsonSerializerManager!.Serialize<TInterface>(o,
                                                                 indent,
                                                                 iso8601DateFormat,
                                                                 dashedNames,
                                                                 onlyWritable,
                                                                 attributes);
        }

        public static string ToXml(
                this object o,
                System.Text.Encoding? encoding = null
            )
        {
            // A null receiver gives an empty string instead of an exception.
            if (o == null) return string.Empty;

            XmlSerializer xmlSerializer = new XmlSerializer(o.GetType());
            // XmlWriter takes the declaration's encoding from the StringWriter's Encoding, which
            // is UTF-16 by default. The UTF-8 subclass makes the declaration say utf-8 when UTF-8
            // is requested; any other non-null encoding falls back to the default writer.
            StringWriter stringWriter = encoding != null && encoding.Equals(System.Text.Encoding.UTF8)
                ? new Utf8StringWriter() : new StringWriter();

            using (stringWriter)
            {
                using (XmlWriter xmlWriter
                       = XmlWriter.Create(stringWriter,
                                          new XmlWriterSettings {Indent = true}))
                {
                    xmlSerializer.Serialize(xmlWriter,
                                            o);

                    return stringWriter.ToString();
                }
            }
        }

        public static string? ToYaml(
                this object o
            )
        {
            return _yamlSerializerManager!.Serialize(o);
        }

        private class Utf8StringWriter : StringWriter
        {
            /// <summary>
            /// Only the reported encoding changes; the text is still built as a .NET string.
            /// </summary>
            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
