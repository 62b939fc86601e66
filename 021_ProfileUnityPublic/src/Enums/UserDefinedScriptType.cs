/*
 * Script kinds with display names and explicit values 0, 2, 3 and 4. No member uses 1, so a stored
 * 1 maps to no name.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
	public enum UserDefinedScriptType
	{
		[EnumDescription(
			Name = "Batch / CMD",
			Description = "")]
		BatchFile = 0,

		[EnumDescription(
			Name = "Windows Script Host",
			Description = "")]
		WshFile = 2,

		[EnumDescription(
			Name = "Executable",
			Description = "")]
		ExeFile = 3,

        [EnumDescription(
            Name = "PowerShell",
            Description = "")]
        PowerShell = 4,
	}
}
