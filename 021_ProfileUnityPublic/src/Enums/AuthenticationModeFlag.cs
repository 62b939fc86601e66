using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// These are the authentication modes that can exist in the admin console.  Each time you sign into the Admin console,
/// these flags get set.  Direct Registration is configured with an external process using PowerShell.
/// </summary>
[Flags]
public enum AuthenticationModeFlag
{
	/// <summary>
	/// Flags, so several modes can be combined. Example: Ldap | Saml is 0x0005.
	/// </summary>
	[EnumDescription(Name = "LDAP", Description = "")]
	Ldap = 0x0001,
	[EnumDescription(Name = "Basic", Description = "")]
	Basic = 0x0002,
	[EnumDescription(Name = "Saml", Description = "")]
	Saml = 0x0004,
	[EnumDescription(Name = "GovMode", Description = "")]
	GovMode = 0x0008
}
