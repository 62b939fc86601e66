/*
 * Converts objects to and from JSON with Newtonsoft.Json. Serialize builds fresh settings on each
 * call and hands member selection to a private contract resolver. That resolver keeps public
 * properties, optionally only those with given attributes or only writable ones, and can rename
 * them in lower dashed form. The generic overload also narrows types that implement TInterface.
 * Deserialize uses none of this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ProfileUnity.Public.Interfaces.Serializer;

namespace ProfileUnity.Public.Serializer
{
    public class JsonSerializerManager : IJsonSerializerManager
    {
        public string Serialize(object value, bool indent = true, bool? iso8601DateFormat = null, bool dashedNames = false, bool onlyWritable = false, params Type[] attributes)
        {
            // A null or false flag picks Newtonsoft's Microsoft form, \/Date(ms)\/; only true
            // gives ISO 8601 text.
            var dateFormat = iso8601DateFormat != null && (bool)iso8601DateFormat ? DateFormatHandling.IsoDateFormat : DateFormatHandling.MicrosoftDateFormat;
            // Ignore skips a property whose value points back to an object already being written
            // instead of throwing; a resolver built per call lets each call's flags decide the
            // members.
            return JsonConvert.SerializeObject(value, indent ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    DateFormatHandling = dateFormat,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                    ContractResolver = new ProuContractResolver(dashedNames, onlyWritable, attributes)
                }
            );
        }

        public string Serialize<TInterface>(object value, bool indent = true, bool? iso8601DateFormat = null, bool dashedNames = false, bool onlyWritable = false, params Type[] attributes)
        {
            var dateFormat = iso8601DateFormat != null && (bool)iso8601DateFormat ? DateFormatHandling.IsoDateFormat : DateFormatHandling.MicrosoftDateFormat;
            return JsonConvert.SerializeObject(value, indent ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    DateFormatHandling = dateFormat,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                    ContractResolver = new ProuContractResolver<TInterface>(dashedNames, onlyWritable, attributes)
                }
            );
        }

        /// <summary>
        /// Replace makes values read from JSON overwrite member objects and collections the
        /// constructor already created, rather than adding to them; e.g. a list pre-filled with one
        /// item ends up holding only the JSON's items.
        /// </summary>
        public object Deserialize(string value, Type type, bool strictMatch = false)
        {
            var settings = new JsonSerializerSettings()
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            };
            if (strictMatch)
            {
                // Error makes Newtonsoft throw a JsonSerializationException when the JSON holds a
                // member the target type lacks; otherwise such members are skipped.
                settings.MissingMemberHandling = MissingMemberHandling.Error;
            }
            return JsonConvert.DeserializeObject(value, type, settings);
        }

        public TType Deserialize<TType>(string value, bool strictMatch = false)
        {
            var settings = new JsonSerializerSettings()
            {
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            };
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

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                // Properties marked with the System.Text.Json JsonIgnore attribute (the settings
                // classes use it) are left out, even though Newtonsoft does the writing.
                var typeProps = type.GetProperties().Where(p => !p.IsDefined(typeof(System.Text.Json.Serialization.JsonIgnoreAttribute))).ToList();
                // Given attribute types replace the default list entirely: a property is kept only
                // if it carries at least one of them, and the JsonIgnore check above no longer
                // applies.
                if (_attributes != null && _attributes.Length > 0)
                {
                    typeProps.Clear();
                    foreach (var t in _attributes)
                    {
                        typeProps.AddRange(type.GetProperties().Where(p => Attribute.IsDefined(p, t)).ToList());
                    }
                }
                // Newtonsoft's own member list is cut to names that appear in typeProps, compared
                // without case; since typeProps holds only public properties, any field members
                // are dropped.
                var properties = base.CreateProperties(type, memberSerialization).Where(p => typeProps.Any(tp => tp.Name.ToLower() == (p.UnderlyingName ?? p.PropertyName).ToLower())).ToList();
                if (_onlyWritable)
                {
                    // Writable means Newtonsoft can set the member when reading, so get-only
                    // properties are left out.
                    return properties.Where(p => p.Writable).ToList();
                }
                return properties;
            }

            protected override string ResolvePropertyName(string propertyName)
            {
                if (_dashedName)
                {
                    // A dash goes before each capital that is not at a word start, then all is
                    // lowered: "UserName" gives "user-name", "URLPath" gives "u-r-l-path".
                    return Regex.Replace(propertyName, @"(\B[A-Z])", "-$1", RegexOptions.Compiled).ToLower();
                }
                return base.ResolvePropertyName(propertyName);
            }
        }

        private class ProuContractResolver<TInterface> : ProuContractResolver
        {
            public ProuContractResolver(bool dashedName, bool onlyWritable, params Type[] attributes) : base(dashedName, onlyWritable, attributes)
            {
            }

            /// <summary>
            /// Runs the base filtering first. For a type that implements TInterface, it then keeps
            /// only members whose name exactly matches, case included, one of the interface's
            /// public instance properties. Types that do not implement it, such as nested values,
            /// keep the base result.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var jsonProperties = base.CreateProperties(type, memberSerialization);

                var iType = typeof(TInterface);
                if (!type.GetInterfaces().Contains(iType))
                    return jsonProperties;

                var interfaceProps = iType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

                return jsonProperties.Where(p => interfaceProps.Any(ip => ip.Name == (p.UnderlyingName ?? p.PropertyName))).ToList();
            }
        }
    }
}
