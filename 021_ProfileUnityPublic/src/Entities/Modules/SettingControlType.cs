namespace ProfileUnity.Public.Entities.Modules;

/// <summary>
/// Defines a type of a control in the User Interface
/// </summary>
public enum SettingControlType
{
	/// <summary>
	/// Kinds of input control the UI can render for a setting.
	/// </summary>
	Text,
	TextBox,
	DecimalTextBox,
	LongDecimalTextBox,
	CheckBox,
	ComboBox,
	DropdownList,
	ListBox,
	MultiTextBox
}
