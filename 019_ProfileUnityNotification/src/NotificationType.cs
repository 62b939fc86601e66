namespace ProfileUnity.Notification;

/// <summary>Specifies the type of notifications.</summary>
public enum NotificationType
{
	/// <summary>
	/// <para>A test email.</para>
	/// </summary>
	TestEmail,
	/// <summary>
	/// <para>A cluster service is down.</para>
	/// </summary>
	ClusterServiceDown,
	/// <summary>
	/// <para>A cluster service is up again.</para>
	/// </summary>
	ClusterServiceRecovery,
}
