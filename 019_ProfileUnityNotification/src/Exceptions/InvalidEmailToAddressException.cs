using System;

namespace ProfileUnity.Notification.Exceptions;

/// <summary>
/// Represents the exception thrown for invalid or missing email to addresses.
/// </summary>
public class InvalidEmailToAddressException : Exception
{
	/// <summary>
	/// Takes no message or inner exception, so the base default message applies.
	/// </summary>
	public InvalidEmailToAddressException()
	{
	}
}
