using System.Collections.Generic;
using System.Text;

namespace ProfileUnity.Public.Entities.Modules
{
    #region Using Directives

    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    using ProfileUnity.Public.Extensions;
    using ProfileUnity.Public.Interfaces.Object;

    #endregion

    /// <summary>
    /// Administrative template entity that contains all information for its management.
    /// </summary>
    /// <seealso cref="FilteredConfigurationSetting" />
    /// <seealso cref="ISameAs{AdministrativeTemplate}" />
    public class AdministrativeTemplate : FilteredConfigurationSetting, ISameAs<AdministrativeTemplate>
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the AdministrativeTemplate class.
        /// </summary>
        public AdministrativeTemplate()
        {
            // Both state lists start empty so SameAs can compare them without null checks.
            this.SettingControlStates = new List<SettingControlState>();
            this.TemplateSettingStates = new List<TemplateSettingState>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the name of the admx file for this module.
        /// </summary>
        /// <value>
        /// The name of the admx file.
        /// </value>
        public string AdmlFile { get; set; }

        /// <summary>
        /// Gets or sets the content of the admx file for this module.
        /// </summary>
        /// <value>
        /// The admx file content.
        /// </value>
        public string AdmlFileContent { get; set; }

        /// <summary>
        /// Gets or sets the name of the admx file for this module.
        /// </summary>
        /// <value>
        /// The name of the admx file.
        /// </value>
        public string AdmxFile { get; set; }

        /// <summary>
        /// Gets or sets the content of the admx file for this module.
        /// </summary>
        /// <value>
        /// The admx file content.
        /// </value>
        public string AdmxFileContent { get; set; }

        /// <summary>
        /// Gets or sets the gpo display name.
        /// </summary>
        /// <value>
        /// The gpo display name.
        /// </value>
        public string GpoDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the gpo id.
        /// </summary>
        /// <value>
        /// The gpo id.
        /// </value>
        public string GpoId { get; set; }

        /// <summary>
        /// Gets or sets the setting control states.
        /// </summary>
        /// <value>
        /// The setting control states.
        /// </value>
        public List<SettingControlState> SettingControlStates { get; set; }

        /// <summary>
        /// Gets or sets the template setting states.
        /// </summary>
        /// <value>
        /// The template setting states.
        /// </value>
        public List<TemplateSettingState> TemplateSettingStates { get; set; }
        #endregion

        #region ISameAs
        /// <summary>
        /// Determines whether this instance is the same as another Administrative Template.
        /// </summary>
        /// <param name="o">O the other Administrative Template to compare.</param>
        /// <returns>
        ///   <c>true</c> if [is same as] [the specified o]; otherwise, <c>false</c>.
        /// </returns>
        public bool SameAs(AdministrativeTemplate o)
        {
            // Null is never the same, so a missing template always counts as changed.
            if (o == null)
            {
                return false;
            }

            // Same reference short-circuits the list comparisons, which may be costly.
            if (this == o)
            {
                return true;
            }

            // Check all relevant fields.
            return this.AdmlFile == o.AdmlFile
                   && this.AdmxFile == o.AdmxFile
                   && this.GpoDisplayName == o.GpoDisplayName
                   && this.GpoId == o.GpoId
                   && this.TemplateSettingStates.SameAs(o.TemplateSettingStates)
                   && this.SettingControlStates.SameAs(o.SettingControlStates)
                   && base.SameAs(o);
        }
        #endregion
    }

    /// <summary>
    /// The stored state of a template setting.
    /// </summary>
    /// <seealso cref="ISameAs{TemplateSettingState}" />
    public class TemplateSettingState : ISameAs<TemplateSettingState>
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public bool? State { get; set; }
        #endregion

        #region ISameAs
        /// <summary>
        /// Determines whether this instance is the same as another template setting state.
        /// </summary>
        /// <param name="o">The other template setting state to compare.</param>
        /// <returns>
        ///   <c>true</c> if [is same as] [the specified o]; otherwise, <c>false</c>.
        /// </returns>
        public bool SameAs(TemplateSettingState o)
        {
            if (o == null)
            {
                return false;
            }

            if (this == o)
            {
                return true;
            }

            // A null State matches only another null State, so "not configured" differs from both
            // true and false.
            return this.Id == o.Id
                   && this.State == o.State;
        }
        #endregion
    }

    /// <summary>
    /// The stored user input of a setting control.
    /// </summary>
    /// <seealso cref="ISameAs{SettingControlState}" />
    public class SettingControlState : ISameAs<SettingControlState>
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        [JsonConverter(typeof(UserInputValueConverter))]
        public object UserInputValue { get; set; }
        #endregion

        #region ISameAs
        /// <summary>
        /// Determines whether this instance is the same as another setting control state.
        /// </summary>
        /// <param name="o">The other setting control state to compare.</param>
        /// <returns>
        ///   <c>true</c> if [is same as] [the specified o]; otherwise, <c>false</c>.
        /// </returns>
        public bool SameAs(SettingControlState o)
        {
            // Null never matches.
            if (o == null)
            {
                return false;
            }

            if (this == o)
            {
                return true;
            }

            // Uses object.Equals, so the boxed types must agree: a long 5 does not equal an int 5
            // or a double 5.0. The converter keeps read values in consistent types for this.
            return this.Id == o.Id
                   && Equals(this.UserInputValue, o.UserInputValue);
        }
        #endregion

        /// <summary>
        /// Reads the user input value as a plain string, number, boolean or null.
        /// </summary>
        public class UserInputValueConverter : JsonConverter<object>
        {
            /// <summary>
            /// Turns JSON tokens into plain CLR values so that stored values compare with Equals
            /// instead of as JsonElement.
            /// </summary>
            public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                switch (reader.TokenType)
                {
                    // Only used in a top-level switch: strings, numbers, booleans and null become
                    // simple values.
                    case JsonTokenType.String:
                        return reader.GetString();
                    case JsonTokenType.Number:
                        // Whole numbers that fit become long, others become double. For example 42
                        // becomes long 42 and 4.5 becomes double 4.5.
                        return reader.TryGetInt64(out long number) ? (object)number : reader.GetDouble();
                    case JsonTokenType.True:
                        return true;
                    case JsonTokenType.False:
                        return false;
                    case JsonTokenType.Null:
                        return null;
                    default:
                        // Arrays and objects are kept as a cloned JsonElement so they stay valid
                        // after the reader's buffer is gone. Two such elements are only Equal when
                        // they are the same instance.
                        return JsonDocument.ParseValue(ref reader).RootElement.Clone();
                }
            }

            public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
            {
                // Serialises by the runtime type so boxed values keep their real form. A null
                // value is written as JSON null through the object type.
                JsonSerializer.Serialize(writer, value, value?.GetType() ?? typeof(object), options);
            }
        }
    }
}
