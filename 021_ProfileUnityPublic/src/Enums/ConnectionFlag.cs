/*
 * Connection and session kinds as bit flags. Each member is a single bit from 0x0001 to 0x0200, so
 * several kinds combine into one value, and the Order numbers set the display sequence.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Connection types available for setting. Source: http://www.pinvoke.net/default.aspx/wininet/INTERNET_CONNECTION.html
/// </summary>
[Flags]
public enum ConnectionFlag
{
	/// <summary>
	/// Disabled hides Lan and DialupVpn from UI lists, but values carrying these bits still parse
	/// and combine normally.
	/// </summary>
	[EnumDescription(Order = 101, Name = "LAN", Description = "", Disabled = true)]
	Lan = 0x0001,

	[EnumDescription(Order = 102, Name = "Dial-up / VPN", Description = "", Disabled = true)]
	DialupVpn = 0x0002,

	/// <summary>
	/// Bits add when combined: RdpSession | IcaSession is 0x0004 + 0x0008, which gives 0x000C, or
	/// 12.
	/// </summary>
	[EnumDescription(Order = 103, Name = "RDP Session", Description = "")]
	RdpSession = 0x0004,

	[EnumDescription(Order = 104, Name =  "ICA Session", Description = "")]
	IcaSession = 0x0008,

	[EnumDescription(Order = 105, Name = "PCoIP Session", Description = "")]
	PcoipSession = 0x0010,

	[EnumDescription(Order = 106, Name = "Console Session", Description = "")]
	ConsoleSession = 0x0020,

	[EnumDescription(Order = 107, Name = "Omnissa Blast", Description = "")]
	VmwareBlast = 0x0040,

	[EnumDescription(Order = 108, Name = "Amazon AppStream", Description = "")]
	AwsAppStream = 0x0080,

	/// <summary>
	/// Dizzion - Frame
	/// </summary>
	[EnumDescription(Order = 110, Name = "Dizzion Frame", Description = "")]
	DizzionFrame = 0x0100,

	/// <summary>
	/// AwsDCV has Order 109 and DizzionFrame has 110, so sorting by Order lists AwsDCV first even
	/// though its bit is higher.
	/// </summary>
	[EnumDescription(Order = 109, Name = "Amazon DCV", Description = "")]
	AwsDCV = 0x0200
}
