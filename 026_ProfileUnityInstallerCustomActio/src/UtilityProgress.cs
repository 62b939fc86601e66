/*
 * Sends Windows Installer UI messages through an MsiSession: an ActionStart record with action
 * name, description and tick template, and progress records that reset or advance the bar. Each
 * method builds a three-field record, sends it, then closes it in finally.
 */
namespace ProfileUnity.Installer.CustomActions
{
	/// <summary>
	/// The installer UI messages of Utility. This part is also compiled into the .NET Framework
	/// custom actions, which share MsiSession.
	/// </summary>
	internal static partial class Utility
	{
		private const uint ActionStartMessage = 0x08000000;
		private const uint ProgressMessage = 0x0A000000;

		internal static void StatusMessage(MsiSession session, string status)
		{
			int handle = session.CreateRecord(3);

			try
			{
				session.RecordSetString(handle, 1, "callAddProgressInfo");
				session.RecordSetString(handle, 2, status);
				session.RecordSetString(handle, 3, "Incrementing tick [1] of [2]");
				session.MsiProcessMessage(ActionStartMessage, handle);
			}
			finally
			{
				// MsiCreateRecord returns 0 when it made no record, which leaves nothing to close.
				if (handle != 0)
				{
					session.MsiCloseHandle(handle);
				}
			}
		}

		internal static uint IncrementProgressBar(MsiSession session, int progressPercentage)
		{
			int handle = session.CreateRecord(3);
			try
			{
				// Field 1 value 2 marks an increment; field 2 is ticks added, so passing 5 moves
				// the bar 5 ticks of the total ResetProgressBar set.
				session.RecordSetInteger(handle, 1, 2);
				session.RecordSetInteger(handle, 2, progressPercentage);
				session.RecordSetInteger(handle, 3, 0);
				return session.MsiProcessMessage(ProgressMessage, handle);
			}
			finally
			{
				if (handle != 0)
				{
					session.MsiCloseHandle(handle);
				}
			}
		}

		internal static uint ResetProgressBar(MsiSession session, int totalStatements)
		{
			int handle = session.CreateRecord(3);
			try
			{
				// Field 1 value 0 resets the bar to field 2 total ticks; field 3 value 0 fills it
				// forward.
				session.RecordSetInteger(handle, 1, 0);
				session.RecordSetInteger(handle, 2, totalStatements);
				session.RecordSetInteger(handle, 3, 0);
				return session.MsiProcessMessage(ProgressMessage, handle);
			}
			finally
			{
				if (handle != 0)
				{
					session.MsiCloseHandle(handle);
				}
			}
		}
	}
}
