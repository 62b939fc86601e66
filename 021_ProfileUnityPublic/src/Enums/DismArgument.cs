/*
 * Bit flags with no zero member and no EnumDescription; for example, Online | GetFeatures is 0x14.
 */
using System;

namespace ProfileUnity.Public.Enums;

[Flags]
public enum DismArgument
{
	Silent = 0x0001,
	Norestart = 0x0002,
	GetFeatures = 0x0004,
	GetPackages = 0x0008,
	Online = 0x0010,
	GetFeatureinfo = 0x0020,
	DisableFeature = 0x0040,
	EnableFeature = 0x0080,
	Quiet = 0x0100
}
