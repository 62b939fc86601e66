namespace ProfileUnity.Public.Entities.Modules
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Linq;

    #endregion

    /// <summary>
    /// The administrative template server side.
    /// This requires all files to exist server side, it is used to generate the client side UI before storing to the server from the client side.
    /// Back and forth
    /// </summary>
    public class AdministrativeTemplateServerSide : FilteredConfigurationSetting
    {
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
        /// Gets or sets the categories that contains the administrative template settings.
        /// </summary>
        /// <value>
        /// The categories.
        /// </value>
        public List<TemplateCategory> Categories { get; set; } = new List<TemplateCategory>();

        /// <summary>
        /// Gets or sets the name of the gpo.
        /// </summary>
        /// <value>
        /// The name of the gpo.
        /// </value>
        public string GpoDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the Id of the GPO created by a client side module to properly retrieve the data into files, and stored server side.
        /// </summary>
        /// <value>
        /// The gpo id.
        /// </value>
        public string GpoId { get; set; }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public List<TemplateSetting> Settings { get; set; } = new List<TemplateSetting>();
        #endregion
    }

    /// <summary>
    /// A category for a template.  Categories in templates can be nested, and contain settings themselves.
    /// </summary>
    public class TemplateCategory : FilteredConfigurationSetting
    {
        #region fields

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TemplateCategory class.
        /// </summary>
        public TemplateCategory()
        {
            // Empty lists let nested categories be added without null checks while the tree is
            // built.
            this.Settings = new List<TemplateSetting>();
            this.Children = new List<TemplateCategory>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether this category is artifical.
        /// An artifical category is one in which the parent isn't found in the organized category structure
        /// from the xml in the admx file.
        /// An artifical category is generated to put in place to have control display.
        /// An example might be when settings are directly put into a policy definitions directory without structure.
        /// </summary>
        /// <value>
        ///   <c>true</c> if artifical; otherwise, <c>false</c>.
        /// </value>
        public bool Artifical { get; set; }

        /// <summary>
        /// Gets or sets the child categories of this category.
        /// </summary>
        /// <value>
        /// The children.
        /// </value>
        public List<TemplateCategory> Children { get; set; }

        /// <summary>
        /// Gets or sets the display name identifier.
        /// </summary>
        /// <value>
        /// The display name identifier.
        /// </value>
        public string DisplayNameId { get; set; }
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name of this category.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the parent category identifier.
        /// </summary>
        /// <value>
        /// The parent category identifier.
        /// </value>
        public string ParentCategoryId { get; set; }

        /// <summary>
        /// Gets or sets the path (populated for a lucene structure, which lists the categories down to this one.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public List<TemplateSetting> Settings { get; set; }
        #endregion
    }

    /// <summary>
    /// Represents a template setting.  A template setting contains control elements that are one of four types:
    /// {Text, Decimal, Enum, List}
    /// Please refer to the documentation for more details on each setting.  In addition, the 
    /// documentation for this release should contain a copy of ADMX.pdf.  Please see this reference
    /// for documentation authoritative when questions arise.
    /// </summary>
    public class TemplateSetting
    {
        #region Fields

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TemplateSetting class.
        /// </summary>
        public TemplateSetting()
        {
            // Both lists start empty so callers can append controls and values directly.
            this.Controls = new List<SettingControlStub>();
            this.Values = new List<SettingValue>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the type of the class.
        /// </summary>
        /// <value>
        /// The type of the class.
        /// </value>
        public SettingType ClassType { get; set; }

        /// <summary>
        /// Gets or sets the controls.
        /// </summary>
        /// <value>
        /// The controls.
        /// </value>
        public List<SettingControlStub> Controls { get; set; }

        /// <summary>
        /// Gets or sets the display name identifier.
        /// </summary>
        /// <value>
        /// The display name identifier.
        /// </value>
        public string DisplayNameId { get; set; }

        /// <summary>
        /// Gets or sets the help identifier.
        /// </summary>
        /// <value>
        /// The help identifier.
        /// </value>
        public string HelpId { get; set; }

        /// <summary>
        /// Gets or sets the help text.
        /// </summary>
        /// <value>
        /// The help text.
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

        /// <summary>
        /// Gets or sets the parent category.
        /// </summary>
        /// <value>
        /// The parent category.
        /// </value>
        public string ParentCategory { get; set; }

        /// <summary>
        /// Gets or sets the parent category identifier.
        /// </summary>
        /// <value>
        /// The parent category identifier.
        /// </value>
        public string ParentCategoryId { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the presentation identifier.
        /// </summary>
        /// <value>
        /// The presentation identifier.
        /// </value>
        public string PresentationId { get; set; }

        /// <summary>
        /// Gets or sets the registry key.
        /// </summary>
        /// <value>
        /// The registry key.
        /// </value>
        public string RegKey { get; set; }

        /// <summary>
        /// Gets or sets the name of the registry value.
        /// </summary>
        /// <value>
        /// The name of the registry value.
        /// </value>
        public string RegValueName { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public bool? State { get; set; }

        /// <summary>
        /// Gets or sets the supported on.  The OS and Build information.
        /// Fields that can be used to define the Windows versions that are referenced in the supportedOn attributes in the Application, OSRefs, and Resources elements in an administrative template file are as follows:
        ///1. Application
        ///a. product = "Microsoft Windows"
        ///i. "NT" prefixed to the part of the name for business-class operating systems.
        ///ii. "4.0" excluded from the name for business-class operating systems.
        ///b. productVersion = <see cref="Enums.WindowsProductVersion" //></see>
        ///For example, to specify Windows Vista:
        ///• product = "Microsoft Windows"
        ///• productVersion = "6.0"
        ///2. OSRefs
        ///a. platform = "win32"
        ///b. majorVersion = <see cref="Enums.WindowsMajorVersion" //></see>
        ///c. minorVersion = <see cref="Enums.WindowsMinorVersion" //></see>
        ///d. Referenced by its name attribute.
        ///For example to specify Microsoft Windows XP Service Pack 2:
        ///• platform = "win32"
        ///• majorVersion = "5"
        ///• minorVersion = "2"
        ///• name = "WindowsXPSP2"
        ///3. Resources
        ///a. requiredBuild = <see cref="Enums.WindowsBuild" //></see>
        ///For example, to specify that the tokenized string is enabled for Windows Server 2008 with the Windows Vista code base:
        ///• requiredBuild = "6000"
        /// </summary>
        /// <value>
        /// The supported on.
        /// </value>
        public string SupportedOn { get; set; }

        /// <summary>
        /// Gets or sets the supported on identifier.
        /// </summary>
        /// <value>
        /// The supported on identifier.
        /// </value>
        public string SupportedOnId { get; set; }

        /// <summary>
        /// Gets or sets the values.
        /// </summary>
        /// <value>
        /// The values.
        /// </value>
        public List<SettingValue> Values { get; set; }
        #endregion
    }

    /// <summary>
    /// Groups setting values under a policy id. Values is not initialised and stays null until it
    /// is set.
    /// </summary>
    public class SettingValues
    {
        #region Constructor
        public SettingValues()
        {
           
        }
        #endregion

        #region Public Properties

        #endregion

        public string PolicyId { get; set; }
        public List<SettingValue> Values { get; set; }
    }

    /// <summary>
    /// One registry write for a setting. ValueCategory decides whether it belongs to the enabled or
    /// the disabled side.
    /// </summary>
    public class SettingValue
    {
        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether this <see cref="SettingValue"/> is enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if enabled; otherwise, <c>false</c>.
        /// </value>
        public bool Enabled => this.ValueCategory != SettingValueCategory.DisabledValue && this.ValueCategory != SettingValueCategory.DisabledList;

        /// <summary>
        /// Gets or sets the reg key.
        /// </summary>
        /// <value>
        /// The reg key.
        /// </value>
        public string RegKey { get; set; }

        /// <summary>
        /// Gets or sets the reg value.
        /// </summary>
        /// <value>
        /// The reg value.
        /// </value>
        public string RegValue { get; set; }

        /// <summary>
        /// Gets or sets the name of the reg value.
        /// </summary>
        /// <value>
        /// The name of the reg value.
        /// </value>
        public string RegValueName { get; set; }

        /// <summary>
        /// Gets or sets the type of the reg value.
        /// </summary>
        /// <value>
        /// The type of the reg value.
        /// </value>
        public SettingValueType RegValueType { get; set; }

        /// <summary>
        /// Gets or sets the type of the value.
        /// </summary>
        /// <value>
        /// The type of the value.
        /// </value>
        public SettingValueCategory ValueCategory { get; set; }
        #endregion

        #region Public Methods
        #endregion
    }

    /// <summary>
    /// Setting control for a Controls group defined in an administrative template setting
    /// </summary>
    public class SettingControls
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingControls"/> class.
        /// </summary>
        public SettingControls()
        {

        }
        #endregion
        #region Public Properties
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the policy identifier.
        /// </summary>
        /// <value>
        /// The policy identifier.
        /// </value>
        public string PolicyId { get; set; }
        /// <summary>
        /// Gets the presentation items.
        /// </summary>
        /// <value>
        /// The presentation items.
        /// </value>
        public List<SettingControl> PresentationItems { get; set; }
        #endregion
    }

    /// <summary>
    /// An intermediare to control storage requirements and deserialization issues with the UI.
    /// An object that typically has only one control set, other than the Text which is based on a Class
    /// Serialization/Deserialization of the UI requires an identital class to be both sent to the DOM and returned
    /// back.
    /// This attempt at a workaround what otherwise might need much more investigation.  Hence a Stub.
    /// set.
    /// </summary>
    public class SettingControlStub
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the check box.
        /// </summary>
        /// <value>
        /// The check box.
        /// </value>
        public SettingControlCheckBox CheckBox { get; set; }

        /// <summary>
        /// Gets or sets the combo box.
        /// </summary>
        /// <value>
        /// The combo box.
        /// </value>
        public SettingControlComboBox ComboBox { get; set; }

        /// <summary>
        /// Gets or sets the decimal text box.
        /// </summary>
        /// <value>
        /// The decimal text box.
        /// </value>
        public SettingControlDecimalTextBox DecimalTextBox { get; set; }

        /// <summary>
        /// Gets or sets the dropdown list.
        /// </summary>
        /// <value>
        /// The dropdown list.
        /// </value>
        public SettingControlDropdownList DropdownList { get; set; }

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id
        {
            // Picks the first non-null control in a fixed order starting with Text. If more than
            // one is set, later ones are hidden, and the same order is used by UserInputValue and
            // ToSettingControl.
            get
            {
                if (this.Text != null)
                {
                    return this.Text.Id;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.DecimalTextBox != null)
                {
                    return this.DecimalTextBox.Id;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.LongDecimalTextBox != null)
                {
                    return this.LongDecimalTextBox.Id;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.TextBox != null)
                {
                    return this.TextBox.Id;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.CheckBox != null)
                {
                    return this.CheckBox.Id;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.ComboBox != null)
                {
                    return this.ComboBox.Id;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.DropdownList != null)
                {
                    return this.DropdownList.Id;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.ListBox != null)
                {
                    return this.ListBox.Id;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.MultiTextBox != null)
                {
                    return this.MultiTextBox.Id;
                }

                // No control set, so there is no id.
                return null;
            }
        }

        /// <summary>
        /// Gets or sets the list box.
        /// </summary>
        /// <value>
        /// The list box.
        /// </value>
        public SettingControlListBox ListBox { get; set; }

        /// <summary>
        /// Gets or sets the long decimal text box.
        /// </summary>
        /// <value>
        /// The long decimal text box.
        /// </value>
        public SettingControlLongDecimalTextBox LongDecimalTextBox { get; set; }

        /// <summary>
        /// Gets or sets the multi text box.
        /// </summary>
        /// <value>
        /// The multi text box.
        /// </value>
        public SettingControlMultiTextBox MultiTextBox { get; set; }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        /// <value>
        /// The text.
        /// </value>
        public SettingControlText Text { get; set; }

        /// <summary>
        /// Gets or sets the text box.
        /// </summary>
        /// <value>
        /// The text box.
        /// </value>
        public SettingControlTextBox TextBox { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        public object UserInputValue
        {
            // The getter follows the same precedence as Id, so the value read matches the control
            // whose Id is reported.
            get
            {
                // A Text control takes no input, so it always reads null.
                if (this.Text != null)
                {
                    // This would mean the UI is overwriting this value in some very naughty way
                    return null;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.DecimalTextBox != null)
                {
                    return this.DecimalTextBox.UserInputValue;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.LongDecimalTextBox != null)
                {
                    return this.LongDecimalTextBox.UserInputValue;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.TextBox != null)
                {
                    return this.TextBox.UserInputValue;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.CheckBox != null)
                {
                    return this.CheckBox.UserInputValue;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.ComboBox != null)
                {
                    return this.ComboBox.UserInputValue;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.DropdownList != null)
                {
                    return this.DropdownList.UserInputValue;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.ListBox != null)
                {
                    return this.ListBox.UserInputValue;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.MultiTextBox != null)
                {
                    return this.MultiTextBox.UserInputValue;
                }

                return null;
            }
            // Unlike the getter this does not stop at the first match: every non-null control
            // receives the value. The casts throw InvalidCastException when the value's runtime
            // type does not match, for example a long sent to a string control.
            set
            {
                // Writes are ignored for a Text control, which has no value to store.
                if (this.Text != null)
                {
                    // This would mean the UI is overwriting this value in some naughty way
                    return;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.DecimalTextBox != null)
                {
                    this.DecimalTextBox.UserInputValue = (string)value;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.LongDecimalTextBox != null)
                {
                    this.LongDecimalTextBox.UserInputValue = (string)value;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.TextBox != null)
                {
                    this.TextBox.UserInputValue = (string)value;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.CheckBox != null)
                {
                    // The cast needs a boxed bool or null. Any other type throws.
                    this.CheckBox.UserInputValue = (bool?)value;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.ComboBox != null)
                {
                    this.ComboBox.UserInputValue = (string)value;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.DropdownList != null)
                {
                    // A dropdown stores an index; null clears the selection.
                    if (value == null)
                    {
                        this.DropdownList.UserInputValue = null;
                    }
                    else
                    {
                        try
                        {
                            // Convert.ToInt32 accepts numbers and numeric strings, for example "3"
                            // or the long 3, which both give 3.
                            this.DropdownList.UserInputValue = System.Convert.ToInt32(value);
                        }
                        catch
                        {
                            // A value that cannot be converted, or overflows int, clears the
                            // selection instead of throwing.
                            this.DropdownList.UserInputValue = null;
                        }
                    }
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.ListBox != null)
                {
                    this.ListBox.UserInputValue = (string)value;
                }

                // ReSharper disable once ConvertIfStatementToReturnStatement
                if (this.MultiTextBox != null)
                {
                    this.MultiTextBox.UserInputValue = (string)value;
                }
            }
        }
        #endregion


        #region Public Static Methods

        /// <summary>
        /// Convenience method to convert a <see cref="SettingControl"/> list into a <see cref="SettingControlStub"/> list.
        /// </summary>
        /// <param name="settingControlStubs">The list of setting control stubs.</param>
        /// <returns>The list of setting controls.</returns>
        public static List<SettingControl> ToSettingControlList(IList<SettingControlStub> settingControlStubs)
        {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControlStubs == null)
            {
                // A null input list gives null, not an empty list.
                return null;
            }
            // Stubs with no control set are dropped, so the result can be shorter than the input.
            return settingControlStubs.Select(x => x.ToSettingControl()).Where(x => x != null).ToList();
        }

        /// <summary>
        /// Convenience method to convert a <see cref="SettingControlStub"/> into a <see cref="SettingControl"/>.
        /// </summary>
        /// <param name="settingControl">The setting control.</param>
        /// <returns>A converted SettingControlStub</returns>
        public static SettingControlStub ToSettingControlStub(SettingControl settingControl)
        {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControl is SettingControlText)
            {
                // The control is placed in the slot that matches its runtime type. Subclasses of a
                // listed type take the first slot they match.
                return new SettingControlStub
                           {
                               Text = (SettingControlText)settingControl
                           };
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControl is SettingControlDecimalTextBox)
            {
                return new SettingControlStub
                           {
                               DecimalTextBox = (SettingControlDecimalTextBox)settingControl
                           };
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControl is SettingControlLongDecimalTextBox)
            {
                return new SettingControlStub
                           {
                               LongDecimalTextBox = (SettingControlLongDecimalTextBox)settingControl
                           };
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControl is SettingControlTextBox)
            {
                return new SettingControlStub
                           {
                               TextBox = (SettingControlTextBox)settingControl
                           };
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControl is SettingControlCheckBox)
            {
                return new SettingControlStub
                           {
                               CheckBox = (SettingControlCheckBox)settingControl
                           };
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControl is SettingControlComboBox)
            {
                return new SettingControlStub
                           {
                               ComboBox = (SettingControlComboBox)settingControl
                           };
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControl is SettingControlDropdownList)
            {
                return new SettingControlStub
                           {
                               DropdownList = (SettingControlDropdownList)settingControl
                           };
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControl is SettingControlListBox)
            {
                return new SettingControlStub
                           {
                               ListBox = (SettingControlListBox)settingControl
                           };
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControl is SettingControlMultiTextBox)
            {
                return new SettingControlStub
                           {
                               MultiTextBox = (SettingControlMultiTextBox)settingControl
                           };
            }

            // A null control or an unrecognised subtype gives null, and list conversion then drops
            // it.
            return null;
        }

        /// <summary>
        /// Convenience method to convert a <see cref="SettingControlStub"/> list into a <see cref="SettingControl"/> list.
        /// </summary>
        /// <param name="settingControls">The list of setting controls.</param>
        /// <returns>The list of setting control stubs.</returns>
        public static List<SettingControlStub> ToSettingControlStubList(IList<SettingControl> settingControls)
        {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (settingControls == null)
            {
                // Null in gives null out, not an empty list.
                return null;
            }
            // Controls of unknown types are dropped without any error.
            return settingControls.Select(ToSettingControlStub).Where(x => x != null).ToList();
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Convenience method to convert to <see cref="SettingControl"/>.
        /// </summary>
        /// <returns>
        /// A converted SettingControl
        /// </returns>
        public SettingControl ToSettingControl()
        {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (this.Text != null)
            {
                // Returns the contained instance itself, not a copy, in the same precedence order
                // as Id.
                return this.Text;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (this.DecimalTextBox != null)
            {
                return this.DecimalTextBox;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (this.LongDecimalTextBox != null)
            {
                return this.LongDecimalTextBox;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (this.TextBox != null)
            {
                return this.TextBox;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (this.CheckBox != null)
            {
                return this.CheckBox;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (this.ComboBox != null)
            {
                return this.ComboBox;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (this.DropdownList != null)
            {
                return this.DropdownList;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (this.ListBox != null)
            {
                return this.ListBox;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (this.MultiTextBox != null)
            {
                return this.MultiTextBox;
            }

            // An empty stub converts to null.
            return null;
        }
        #endregion
    }
    /// <summary>
    /// Setting control elements for setting controls in an administrative template setting
    /// </summary>
    public class SettingControl
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingControl"/> class.
        /// </summary>
        public SettingControl()
        {

        }
        #endregion
        #region Public Properties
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
        /// Gets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public string Type { get; protected set; }

        #endregion
    }

    /// <summary>
    /// Text
    /// </summary>
    public class SettingControlText : SettingControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SettingControlText class.
        /// </summary>
        public SettingControlText()
        {
            // Type carries the enum member name as a string so the UI can tell control kinds apart
            // after serialisation. Each subclass sets its own in the constructor.
            this.Type = SettingControlType.Text.ToString();
        }

        #endregion
    }

    /// <summary>
    /// Decimal text box
    /// </summary>
    public class SettingControlDecimalTextBox : SettingControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SettingControlDecimalTextBox class.
        /// </summary>
        public SettingControlDecimalTextBox()
        {
            this.Type = SettingControlType.DecimalTextBox.ToString();
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        /// <value>
        /// The default value.
        /// </value>
        public ulong DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the element.
        /// </summary>
        /// <value>
        /// The element.
        /// </value>
        public ControlElementDecimal Element { get; set; }

        /// <summary>
        /// Gets or sets the spin control.
        /// </summary>
        /// <value>
        /// The spin control.
        /// </value>
        public bool Spin { get; set; }

        /// <summary>
        /// Gets or sets the spin step.
        /// </summary>
        /// <value>
        /// The spin step.
        /// </value>
        public ulong SpinStep { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        public string UserInputValue { get; set; }
        #endregion
    }

    /// <summary>
    /// Long decimal text box
    /// </summary>
    public class SettingControlLongDecimalTextBox : SettingControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SettingControlLongDecimalTextBox class.
        /// </summary>
        public SettingControlLongDecimalTextBox()
        {
            this.Type = SettingControlType.LongDecimalTextBox.ToString();
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        /// <value>
        /// The default value.
        /// </value>
        public ulong DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the element.
        /// </summary>
        /// <value>
        /// The element.
        /// </value>
        public ControlElementLongDecimal Element { get; set; }

        /// <summary>
        /// Gets or sets the spin control.
        /// </summary>
        /// <value>
        /// The spin control.
        /// </value>
        public bool Spin { get; set; }

        /// <summary>
        /// Gets or sets the spin step.
        /// </summary>
        /// <value>
        /// The spin step.
        /// </value>
        public ulong SpinStep { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        public string UserInputValue { get; set; }
        #endregion
    }

    /// <summary>
    /// Text Box
    /// </summary>
    public class SettingControlTextBox : SettingControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SettingControlTextBox class.
        /// </summary>
        public SettingControlTextBox()
        {
            this.Type = SettingControlType.TextBox.ToString();
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        /// <value>
        /// The default value.
        /// </value>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets the element.
        /// </summary>
        /// <value>
        /// The element.
        /// </value>
        public ControlElementText Element { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        public string UserInputValue { get; set; }
        #endregion
    }

    /// <summary>
    /// Check box
    /// </summary>
    public class SettingControlCheckBox : SettingControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SettingControlCheckBox class.
        /// </summary>
        public SettingControlCheckBox()
        {
            this.Type = SettingControlType.CheckBox.ToString();
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether the control is default checked.
        /// </summary>
        /// <value>
        ///   <c>true</c> if default checked; otherwise, <c>false</c>.
        /// </value>
        public bool DefaultChecked { get; set; }

        /// <summary>
        /// Gets or sets the element.
        /// </summary>
        /// <value>
        /// The element.
        /// </value>
        public ControlElementBoolean Element { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        public bool? UserInputValue { get; set; }
        #endregion
    }

    /// <summary>
    /// Combo box.
    /// </summary>
    public class SettingControlComboBox : SettingControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SettingControlComboBox class.
        /// </summary>
        public SettingControlComboBox()
        {
            this.Type = SettingControlType.ComboBox.ToString();
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        /// <value>
        /// The default value.
        /// </value>
        public string Default { get; set; }

        /// <summary>
        /// Gets or sets the element.
        /// </summary>
        /// <value>
        /// The element.
        /// </value>
        public ControlElementText Element { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to unsort.
        /// </summary>
        /// <value>
        /// If true do not sort the combo box.
        /// </value>
        public bool NoSort { get; set; }

        /// <summary>
        /// Gets or sets the suggestions.
        /// </summary>
        /// <value>
        /// The suggestion.
        /// </value>
        public List<string> Suggestion { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        public string UserInputValue { get; set; }
        #endregion
    }

    /// <summary>
    /// Dropdown list.
    /// </summary>
    public class SettingControlDropdownList : SettingControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SettingControlDropdownList class.
        /// </summary>
        public SettingControlDropdownList()
        {
            this.Type = SettingControlType.DropdownList.ToString();
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the default item.
        /// </summary>
        /// <value>
        /// The default item.
        /// </value>
        public ulong DefaultItem { get; set; }

        /// <summary>
        /// Gets or sets the element.
        /// </summary>
        /// <value>
        /// The element.
        /// </value>
        public ControlElementEnum Element { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to unsort.
        /// </summary>
        /// <value>
        /// If true do not sort the combo box.
        /// </value>
        public bool NoSort { get; set; }
        
        /// <summary>
        /// Gets or sets the suggestions.
        /// </summary>
        /// <value>
        /// The suggestion.
        /// </value>
        public List<string> Suggestion { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        public int? UserInputValue { get; set; }
        #endregion
    }

    /// <summary>
    /// List box.
    /// </summary>
    public class SettingControlListBox : SettingControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SettingControlListBox class.
        /// </summary>
        public SettingControlListBox()
        {
            this.Type = SettingControlType.ListBox.ToString();
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the element.
        /// </summary>
        /// <value>
        /// The element.
        /// </value>
        public ControlElementList Element { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        public string UserInputValue { get; set; }
        #endregion
    }

    /// <summary>
    /// Multiple line text box.
    /// </summary>
    public class SettingControlMultiTextBox : SettingControl
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the SettingControlMultiTextBox class.
        /// </summary>
        public SettingControlMultiTextBox()
        {
            this.Type = SettingControlType.MultiTextBox.ToString();
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Gets or sets the height of the default.
        /// </summary>
        /// <value>
        /// The height of the default.
        /// </value>
        public ulong DefaultHeight { get; set; }

        /// <summary>
        /// Gets or sets the element.
        /// </summary>
        /// <value>
        /// The element.
        /// </value>
        public ControlElementMultiText Element { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the control is shows as dialog.
        /// </summary>
        /// <value>
        ///   <c>true</c> if show as dialog; otherwise, <c>false</c>.
        /// </value>
        public bool ShowAsDialog { get; set; }

        /// <summary>
        /// Gets or sets the user input value.
        /// </summary>
        /// <value>
        /// The user input value.
        /// </value>
        public string UserInputValue { get; set; }
        #endregion
    }

    /// <summary>
    /// Control elements
    /// </summary>
    public class ControlElements
    {
        /// <summary>
        /// Not initialised, so it is null until it is assigned.
        /// </summary>
        public List<ControlElement> Elements { get; set; }

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlElements"/> class.
        /// </summary>
        public ControlElements()
        {

        }
        #endregion
        #region Public Properties

        /// <summary>
        /// Gets the presentation identifier.
        /// </summary>
        /// <value>
        /// The presentation identifier.
        /// </value>
        public string PresentationId { get; set; }

        /// <summary>
        /// Gets the policy identifier.
        /// </summary>
        /// <value>
        /// The policy identifier.
        /// </value>
        public string PolicyId { get; set; }
        #endregion
    }

    /// <summary>
    /// Base type for input control elements; only the id is shared by all of them.
    /// </summary>
    public class ControlElement
    {
        public string Id { get; set; }

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlElement"/> class.
        /// </summary>
        public ControlElement()
        {

        }
        #endregion
    }

    /// <summary>
    /// Control element for boolean (check boxes) 
    /// </summary>
    public class ControlElementBoolean : ControlElement, IRegAddress
    {
        /// <summary>
        /// Gets a list of setting values for when false
        /// </summary>
        /// <value>
        /// The false list.
        /// </value>
        public List<SettingValue> FalseList { get; set; }

        /// <summary>
        /// Gets the setting value for when false.
        /// </summary>
        /// <value>
        /// The false value.
        /// </value>
        public SettingValue FalseValue { get; set; }

        /// <summary>
        /// Gets a list of setting values for when true
        /// </summary>
        /// <value>
        /// The true list.
        /// </value>
        public List<SettingValue> TrueList { get; set; }

        /// <summary>
        /// Gets or sets the client extension.
        /// </summary>
        /// <value>
        /// The client extension.
        /// </value>
        public string ClientExtension { get; set; }

        /// <summary>
        /// Gets the setting value for when true
        /// </summary>
        /// <value>
        /// The true value.
        /// </value>
        public SettingValue TrueValue { get; set; }
        /// <summary>
        /// String identifying the full Key path of where a registry value will be placed.
        /// </summary>
        /// <value>
        /// A String identifying the full Key path of where a registry value will be placed.
        /// </value>
        public string RegKey { get; set; }
        /// <summary>
        /// String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </summary>
        /// <value>
        /// A String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </value>
        public string RegValueName { get; set; }


        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlElementBoolean"/> class.
        /// </summary>
        public ControlElementBoolean()
        {

        }
        #endregion
    }

    /// <summary>
    /// Control element for decimal.
    /// </summary>
    public class ControlElementDecimal : ControlElement
    {
        #region Public Properties
        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        /// <value>
        /// The maximum value.
        /// </value>
        public ulong MaxValue { get; set; }

        /// <summary>
        /// Gets the minimum value.
        /// </summary>
        /// <value>
        /// The minimum value.
        /// </value>
        public ulong MinValue { get; set; }
        /// <summary>
        /// Gets or sets the client extension.
        /// </summary>
        /// <value>
        /// The client extension.
        /// </value>
        public string ClientExtension { get; set; }
        /// <summary>
        /// String identifying the full Key path of where a registry value will be placed.
        /// </summary>
        /// <value>
        /// A String identifying the full Key path of where a registry value will be placed.
        /// </value>
        public string RegKey { get; set; }
        /// <summary>
        /// String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </summary>
        /// <value>
        /// A String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </value>
        public string RegValueName { get; set; }
        /// <summary>
        /// Gets the required.
        /// </summary>
        /// <value>
        /// The required.
        /// </value>
        public bool Required { get; set; }

        /// <summary>
        /// Gets the soft.
        /// </summary>
        /// <value>
        /// The soft.
        /// </value>
        public bool Soft { get; set; }

        /// <summary>
        /// Gets a value indicating whether the control element stores as text.
        /// True for String value, False for B64 encoded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if store as text; otherwise, <c>false</c>.
        /// </value>
        public bool StoreAsText { get; set; }
        #endregion


        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlElementDecimal"/> class.
        /// </summary>
        public ControlElementDecimal()
        {

        }
        #endregion
    }

    /// <summary>
    /// Control element for text
    /// </summary>
    public class ControlElementText : ControlElement
    {
        #region Public Properties
        /// <summary>
        /// Gets a value indicating whether the control element is expandable.
        /// True if the text is expandable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if expandable; otherwise, <c>false</c>.
        /// </value>
        public bool Expandable { get; set; }

        /// <summary>
        /// Gets the maximum length.
        /// </summary>
        /// <value>
        /// The maximum length.
        /// </value>
        public ulong MaxLength { get; set; }
        /// <summary>
        /// Gets or sets the client extension.
        /// </summary>
        /// <value>
        /// The client extension.
        /// </value>
        public string ClientExtension { get; set; }
        /// <summary>
        /// String identifying the full Key path of where a registry value will be placed.
        /// </summary>
        /// <value>
        /// A String identifying the full Key path of where a registry value will be placed.
        /// </value>
        public string RegKey { get; set; }
        /// <summary>
        /// String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </summary>
        /// <value>
        /// A String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </value>
        public string RegValueName { get; set; }
        /// <summary>
        /// Gets the required.
        /// </summary>
        /// <value>
        /// The required.
        /// </value>
        public bool Required { get; set; }

        /// <summary>
        /// Gets the soft.
        /// </summary>
        /// <value>
        /// The soft.
        /// </value>
        public bool Soft { get; set; }
        #endregion


        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlElementText"/> class.
        /// </summary>
        public ControlElementText()
        {

        }
        #endregion
    }

    /// <summary>
    /// Control element for enum
    /// </summary>
    public class ControlElementEnum : ControlElement, IRegAddress
    {
        #region Public Properties

        /// <summary>
        /// Gets the enum items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public List<ElementEnumItem> Items { get; set; }
        /// <summary>
        /// Gets or sets the client extension.
        /// </summary>
        /// <value>
        /// The client extension.
        /// </value>
        public string ClientExtension { get; set; }
        /// <summary>
        /// Set from whether the enum element must have a value chosen.
        /// </summary>
        public bool Required { get; set; }
        /// <summary>
        /// String identifying the full Key path of where a registry value will be placed.
        /// </summary>
        /// <value>
        /// A String identifying the full Key path of where a registry value will be placed.
        /// </value>
        public string RegKey { get; set; }
        /// <summary>
        /// String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </summary>
        /// <value>
        /// A String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </value>
        public string RegValueName { get; set; }
        #endregion


        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlElementEnum"/> class.
        /// </summary>
        public ControlElementEnum()
        {

        }
        #endregion
    }

    /// <summary>
    /// Enum item for an enum element of a setting control.
    /// </summary>
    public class ElementEnumItem
    {
        #region Public Properties

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>
        /// The display name.
        /// </value>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets the value for this item.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public SettingValue Value { get; set; }

        /// <summary>
        /// Gets the list of values (can derive from under a list)
        /// </summary>
        /// <value>
        /// The value list.
        /// </value>
        public List<SettingValue> ValueList { get; set; }
        #endregion
    }

    /// <summary>
    /// Control element for a list
    /// </summary>
    public class ControlElementList : ControlElement
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether the control element is additive.
        /// "additive" means that an administrator can add entries that are defined by a specified "regPrefix" and "valuePrefix", limited by the "removePolicy" scope which indicates whether the ability to remove an item is "user only" or "user and machine." 
        /// If "explicitValue" == True, additive means to key names in the "regPrefix," rather than value names prefixed by the "valuePrefix" in the "registryKey."
        /// </summary>
        /// <value>
        ///   <c>true</c> if additive; otherwise, <c>false</c>.
        /// </value>
        public bool Additive { get; set; }

        /// <summary>
        /// Gets a value indicating whether the control element is expandable.
        /// If true, the list is expandable.
        /// </summary>
        /// <value>
        ///   <c>true</c> if expandable; otherwise, <c>false</c>.
        /// </value>
        public bool Expandable { get; set; }

        /// <summary>
        /// Gets a value indicating whether the control element has an explicit value.
        /// </summary>
        /// <value>
        ///   <c>true</c> if explicit value; otherwise, <c>false</c>.
        /// </value>
        public bool ExplicitValue { get; set; }

        /// <summary>
        /// Gets or sets the client extension.
        /// </summary>
        /// <value>
        /// The client extension.
        /// </value>
        public string ClientExtension { get; set; }
        /// <summary>
        /// String identifying the full Key path of where a registry value will be placed.
        /// </summary>
        /// <value>
        /// A String identifying the full Key path of where a registry value will be placed.
        /// </value>
        public string RegKey { get; set; }
        /// <summary>
        /// String prefix to identify if a registry value belongs to a list.
        /// </summary>
        /// <value>
        /// A String prefix to identify if a registry value belongs to a list.
        /// </value>
        public string RegValuePrefix { get; set; }
        #endregion


        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlElementList"/> class.
        /// </summary>
        public ControlElementList()
        {

        }
        #endregion
    }

    /// <summary>
    /// Control element for long decimal.
    /// </summary>
    public class ControlElementLongDecimal : ControlElement
    {
        #region Public Properties
        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        /// <value>
        /// The maximum value.
        /// </value>
        public ulong MaxValue { get; set; }

        /// <summary>
        /// Gets the minimum value.
        /// </summary>
        /// <value>
        /// The minimum value.
        /// </value>
        public ulong MinValue { get; set; }
        /// <summary>
        /// Gets or sets the client extension.
        /// </summary>
        /// <value>
        /// The client extension.
        /// </value>
        public string ClientExtension { get; set; }
        /// <summary>
        /// String identifying the full Key path of where a registry value will be placed.
        /// </summary>
        /// <value>
        /// A String identifying the full Key path of where a registry value will be placed.
        /// </value>
        public string RegKey { get; set; }
        /// <summary>
        /// String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </summary>
        /// <value>
        /// A String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </value>
        public string RegValueName { get; set; }
        /// <summary>
        /// Gets the required.
        /// </summary>
        /// <value>
        /// The required.
        /// </value>
        public bool Required { get; set; }

        /// <summary>
        /// Gets the soft.
        /// </summary>
        /// <value>
        /// The soft.
        /// </value>
        public bool Soft { get; set; }

        /// <summary>
        /// Gets a value indicating whether the control element stores as text.
        /// True for String value, False for B64 encoded.
        /// </summary>
        /// <value>
        ///   <c>true</c> if store as text; otherwise, <c>false</c>.
        /// </value>
        public bool StoreAsText { get; set; }
        #endregion


        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlElementLongDecimal"/> class.
        /// </summary>
        public ControlElementLongDecimal()
        {

        }
        #endregion
    }

    /// <summary>
    /// Control element for multi text.
    /// </summary>
    public class ControlElementMultiText : ControlElement
    {
        #region Public Properties
        /// <summary>
        /// Gets the maximum length.
        /// </summary>
        /// <value>
        /// The maximum length.
        /// </value>
        public ulong MaxLength { get; set; }

        /// <summary>
        /// Gets the maximum strings.
        /// </summary>
        /// <value>
        /// The maximum strings.
        /// </value>
        public ulong MaxStrings { get; set; }
        /// <summary>
        /// Gets or sets the client extension.
        /// </summary>
        /// <value>
        /// The client extension.
        /// </value>
        public string ClientExtension { get; set; }
        /// <summary>
        /// String identifying the full Key path of where a registry value will be placed.
        /// </summary>
        /// <value>
        /// A String identifying the full Key path of where a registry value will be placed.
        /// </value>
        public string RegKey { get; set; }
        /// <summary>
        /// String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </summary>
        /// <value>
        /// A String identifying the value name where data will be stored in the registry. If this attribute is not defined, the policy will not store any data in the registry and a RegistryValue element will also not be defined.
        /// </value>
        public string RegValueName { get; set; }

        /// <summary>
        /// Gets the required.
        /// </summary>
        /// <value>
        /// The required.
        /// </value>
        public bool Required { get; set; }

        /// <summary>
        /// Gets the soft.
        /// </summary>
        /// <value>
        /// The soft.
        /// </value>
        public bool Soft { get; set; }
        #endregion


        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ControlElementMultiText"/> class.
        /// </summary>
        public ControlElementMultiText()
        {

        }
        #endregion
    }
}
