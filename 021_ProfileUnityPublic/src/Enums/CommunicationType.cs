using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Methods for communication between the ProU client code and the outside world
/// </summary>
public enum CommunicationType
{
	/// <summary>
	/// The display names describe disk features rather than the member names, which stay as the
	/// persisted identifiers.
	/// </summary>
	[EnumDescription(Name = "Disable ProfileDisk and FlexDisk VMDK")]
	LicensingOnly = 0,
	[EnumDescription(Name = "VHDX ProfileDisk")]
	VhdOnly = 1,
	[EnumDescription(Name = "FlexDisk VMDK ProfileDisk And FlexApp")]
	CsMonitor = 2,
	[EnumDescription(Name = "FlexDisk VMDK FlexApp Only")]
	DesktopConnection = 3,
	RabbitMQ = LicensingOnly, Database = LicensingOnly,
	ProfileDisk = VhdOnly, MessageQueueing = VhdOnly,
	FlexDisk = CsMonitor,
	FlexDiskNoCsMonitor = DesktopConnection
}
