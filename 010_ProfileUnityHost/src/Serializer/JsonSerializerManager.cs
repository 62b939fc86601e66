/*
 * Wraps Newtonsoft.Json for serializing and deserializing objects. Serialization builds new
 * settings for each call, with a custom contract resolver that decides which properties are
 * written and how their names appear. The resolver can limit output to properties that carry given
 * attributes, to writable properties, or, in the generic form, to members of an interface. It can
 * also turn PascalCase names into lowercase dashed names. Deserialization replaces any existing
 * object values and can reject JSON members that have no matching property.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ProfileUnity.Public.Interfaces.Serializer;
using DateFormatHandling = Newtonsoft.Json.DateFormatHandling;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace ProfileUnity.Host.Serializer
{
    /// <summary>
    ///     Serializer and Deserializer.
    /// </summary>
    public class JsonSerializerManager : IJsonSerializerManager
    {
        /// <summary>
        /// Reference loops are skipped rather than thrown on; dates are written in UTC, using ISO
        /// 8601 only when iso8601DateFormat is true, and the Microsoft "\/Date(ticks)\/" form when
        /// it is null or false.
        /// </summary>
        public string Serialize(object value, bool indent = true, bool? iso8601DateFormat = null, bool dashedNames = false, bool onlyWritable = false,
            params Type[] attributes)
            => JsonConvert.SerializeObject(value,
                indent ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    DateFormatHandling = iso8601DateFormat == true ? DateFormatHandling.IsoDateFormat : DateFormatHandling.MicrosoftDateFormat,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                    ContractResolver = new ProuContractResolver(dashedNames, onlyWritable, attributes)
                });

        /// <summary>
        /// The same as Serialize, except that for objects that implement TInterface, only
        /// properties declared on that interface are kept.
        /// </summary>
        public string Serialize<TInterface>(object value, bool indent = true, bool? iso8601DateFormat = null, bool dashedNames = false, bool onlyWritable = false, params Type[] attributes)
            => JsonConvert.SerializeObject(value,
                indent ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    DateFormatHandling = iso8601DateFormat == true ? DateFormatHandling.IsoDateFormat : DateFormatHandling.MicrosoftDateFormat,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                    ContractResolver = new ProuContractResolver<TInterface>(dashedNames, onlyWritable, attributes)
                });

        public object Deserialize(string value, Type type, bool strictMatch = false)
        {
            // Replace makes collections and objects created by a constructor get overwritten by
            // the JSON values instead of having those values added to them.
            JsonSerializerSettings settings = new JsonSerializerSettings {ObjectCreationHandling = ObjectCreationHandling.Replace};
            if (strictMatch)
            {
                // With strictMatch, a JSON member with no matching property makes deserialization
                // throw instead of being ignored.
                settings.MissingMemberHandling = MissingMemberHandling.Error;
            }
            return JsonConvert.DeserializeObject(value, type, settings);
        }

        public TType Deserialize<TType>(string value, bool strictMatch = false)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace};
            if (strictMatch)
            {
                settings.MissingMemberHandling = MissingMemberHandling.Error;
            }
            return JsonConvert.DeserializeObject<TType>(value, settings);
        }

        private class ProuContractResolver : DefaultContractResolver
        {
            private readonly Type[] _attributes;
            private readonly bool _dashedName;
            private readonly bool _onlyWritable;

            public ProuContractResolver(bool dashedName, bool onlyWritable, params Type[] attributes)
            {
                _dashedName = dashedName;
                _onlyWritable = onlyWritable;
                _attributes = attributes;
            }
            
            protected override System.Collections.Generic.IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                // Only the System.Text.Json JsonIgnore attribute is checked here, so a property
                // marked with it is left out even though Newtonsoft itself would not honor that
                // attribute.
                var typeProps = (from prop in type.GetProperties()
                                 where prop.IsDefined(typeof(System.Text.Json.Serialization.JsonIgnoreAttribute)) == false
                                 select prop).ToList();

                // When attribute types are given, the allowed list is rebuilt from properties that
                // carry any of them, and the JsonIgnore filter above no longer applies. A property
                // with two listed attributes is added twice, which does not matter because the
                // list is only checked with Any.
                if(_attributes != null && _attributes.Length != 0)
                {
                    typeProps.Clear();

                    foreach(var attr in _attributes)
                    {
                        typeProps.AddRange(from prop in type.GetProperties()
                                           where prop.IsDefined(attr)
                                           select prop
                                          );
                    }
                }

                // Each underlying member name is compared case-insensitively with the CLR property
                // names kept above.
                var serializedType = from p in base.CreateProperties(type, memberSerialization)
                                     where typeProps.Any(tp => tp.Name.ToLower() == p.UnderlyingName.ToLower())
                                     select p;

                // Writable keeps only the properties Newtonsoft can set, for example dropping
                // get-only properties.
                return _onlyWritable ? serializedType.Where(p => p.Writable).ToList() : serializedType.ToList();
            }
            protected override string ResolvePropertyName(string propertyName)
            {
                if(_dashedName == false)
                {
                    return base.ResolvePropertyName(propertyName);
                }

                // \B[A-Z] matches each capital letter that is not at the start of a word, so
                // "UserName" becomes "User-Name" and then "user-name", while "IPAddress" becomes
                // "i-p-address".
                var dashedValue = Regex.Replace(
                        propertyName,
                        "(\\B[A-Z])",
                        "-$1",
                        RegexOptions.Compiled)
                    .ToLower();
                return dashedValue;
            }
        }

        /// <summary>
        /// Narrows the base resolver's result to the members of TInterface for types that implement
        /// it.
        /// </summary>
        private class ProuContractResolver<TInterface> : ProuContractResolver
        {
            public ProuContractResolver(bool dashedName, bool onlyWritable, params Type[] attributes) : base(dashedName, onlyWritable, attributes)
            {
            }

            protected override System.Collections.Generic.IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var baseProps = base.CreateProperties(type, memberSerialization);
                var typeInterface = typeof(TInterface);

                // GetInterfaces lists every interface the type implements, including inherited
                // ones; types that do not implement TInterface, such as nested property values,
                // keep the base selection unchanged.
                if(!type.GetInterfaces().Contains(typeInterface))
                {
                    return baseProps;
                }
                // On an interface type, GetProperties does not return properties declared on its
                // base interfaces, so those members are dropped.
                var interfaceProps = typeInterface.GetProperties(BindingFlags.Public | BindingFlags.Instance);

                // This interface match is case-sensitive against the underlying member name.
                return (from p in baseProps
                        where interfaceProps.Any(ip => ip.Name == p.UnderlyingName)
                    select p).ToList();
            }
        }
    }
}
