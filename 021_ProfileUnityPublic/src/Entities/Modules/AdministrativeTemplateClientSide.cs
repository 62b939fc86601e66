namespace ProfileUnity.Public.Entities.Modules
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Linq;

    using ProfileUnity.Public.Enums;
    using ProfileUnity.Public.Extensions;
    using ProfileUnity.Public.Interfaces.Object;

    #endregion

    /// <summary>
    /// All information necessary to control administrative template settings, generated client ui from files put into setting view.
    /// </summary>
    public class AdministrativeTemplateClientSide : FilteredConfigurationSetting
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the AdministrativeTemplateClientSide class, default constructor.
        /// </summary>
        public AdministrativeTemplateClientSide()
        {
            // All three lists start empty so a new instance serialises with empty arrays rather
            // than nulls.
            this.SettingControlStates = new List<SettingControlState>();
            this.TemplateSettingStates = new List<TemplateSettingState>();
            this.Categories = new List<TemplateCategoryClientSide>();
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
        /// Gets or sets the categories.
        /// </summary>
        /// <value>
        /// The categories.
        /// </value>
        public List<TemplateCategoryClientSide> Categories { get; set; }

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
    }

    /// <summary>
    /// A category for a template.  Categories in templates can be nested, and contain settings themselves.
    /// </summary>
    public class TemplateCategoryClientSide
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TemplateCategoryClientSide class.
        /// </summary>
        public TemplateCategoryClientSide()
        {
            // Empty lists let the category tree be filled and walked without null checks at any
            // level.
            this.Settings = new List<TemplateSettingClientSide>();
            this.Children = new List<TemplateCategoryClientSide>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the children.
        /// </summary>
        /// <value>
        /// The children.
        /// </value>
        public List<TemplateCategoryClientSide> Children { get; set; }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public List<TemplateSettingClientSide> Settings { get; set; }
        #endregion
    }

    /// <summary>
    /// Represents a template setting.  A template setting contains control elements that are one of four types:
    /// {Text, Decimal, Enum, List}
    /// Please refer to the documentation for more details on each setting.  In addition, the
    /// documentation for this release should contain a copy of ADMX.pdf.  Please see this reference
    /// for documentation authoritative when questions arise.
    /// </summary>
    public class TemplateSettingClientSide
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TemplateSettingClientSide class, the default constructor.
        /// </summary>
        public TemplateSettingClientSide()
        {
            // Controls starts empty so a setting with no inputs still serialises as an empty
            // array.
            this.Controls = new List<SettingControlClientSide>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the controls.
        /// </summary>
        /// <value>
        /// The controls.
        /// </value>
        public List<SettingControlClientSide> Controls { get; set; }

        /// <summary>
        /// Gets or sets the help text.
        /// </summary>
        /// <value>
        /// The text of the help.
        /// </value>
        public string HelpText { get; set; }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }
        #endregion
    }

    /// <summary>
    /// Setting control for a template setting.
    /// </summary>
    public class SettingControlClientSide
    {
        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        /// <value>
        /// The default.
        /// </value>
        public object Default { get; set; }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the label.
        /// </summary>
        /// <value>
        /// The label.
        /// </value>
        public string Label { get; set; }

        /// <summary>
        /// Gets or sets the suggestions.
        /// </summary>
        /// <value>
        /// The suggestion.
        /// </value>
        public List<string> Suggestion { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public string Type { get; set; }
    }
}
