using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ProfileUnity.Installer.CustomActions
{
	/// <summary>
	/// The Windows Installer session of a custom action that is called as
	/// <c>public static int Action(string aMsiHandle)</c>: the installer hands over the session
	/// handle as a string. Every call goes to msi.dll. This file is also compiled into the .NET
	/// Framework custom actions.
	/// </summary>
	public class MsiSession
	{
		/// <summary>
		/// INSTALLMESSAGE types passed to MsiProcessMessage.
		/// </summary>
		public enum InstallMessage : uint
		{
			INFO = 0x04000000
		}

		private const uint ERROR_SUCCESS = 0;
		private const uint ERROR_MORE_DATA = 234;

		private readonly int _handle;

		public MsiSession(string aMsiHandle)
		{
			_handle = int.Parse(aMsiHandle);
		}

		/// <summary>
		/// The value handed to a deferred custom action, for example "proudirectory=C:\App;user=admin".
		/// </summary>
		public string CustomActionData => GetProperty("CustomActionData");

		/// <summary>
		/// Writes one line into the installer log. The message is passed as field 1 of the record,
		/// so brackets in it are not read as installer formatting.
		/// </summary>
		public void Log(string message, InstallMessage messageType)
		{
			int record = CreateRecord(1);
			try
			{
				RecordSetString(record, 0, "[1]");
				RecordSetString(record, 1, message);
				MsiProcessMessage((uint)messageType, record);
			}
			finally
			{
				MsiCloseHandle(record);
			}
		}

		/// <summary>
		/// Writes a composite format string with its arguments as an INFO line. Without arguments the
		/// message is written as it is.
		/// </summary>
		public void Log(string format, params object[] args)
		{
			Log(args == null || args.Length == 0 ? format : string.Format(format, args), InstallMessage.INFO);
		}

		/// <summary>
		/// Returns the property value, an empty string for a property that is not set, or null when
		/// the installer refuses the call.
		/// </summary>
		public string GetProperty(string name)
		{
			uint length = 256;
			var buffer = new StringBuilder((int)length);
			uint result = NativeMethods.MsiGetProperty(_handle, name, buffer, ref length);
			if (result == ERROR_MORE_DATA)
			{
				// length now holds the value's size without the terminating null
				length++;
				buffer = new StringBuilder((int)length);
				result = NativeMethods.MsiGetProperty(_handle, name, buffer, ref length);
			}

			return result == ERROR_SUCCESS ? buffer.ToString() : null;
		}

		public uint SetProperty(string name, string value)
		{
			return NativeMethods.MsiSetProperty(_handle, name, value);
		}

		/// <summary>
		/// One entry of CustomActionData, which holds "key=value" pairs separated by ';'. Keys match
		/// whatever their case; a missing key throws KeyNotFoundException.
		/// </summary>
		public string GetCustomActionDataProperty(string name)
		{
			string data = CustomActionData ?? string.Empty;
			foreach (string part in data.Split(';'))
			{
				string[] pair = part.Split(new[] { '=' }, 2);
				if (pair.Length == 2 && string.Equals(pair[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
				{
					return pair[1];
				}
			}

			throw new KeyNotFoundException("CustomActionData holds no '" + name + "'.");
		}

		/// <summary>
		/// The window of the running installer dialog, to own message boxes; IntPtr.Zero when no
		/// installer dialog is shown.
		/// </summary>
		public IntPtr GetMsiWindowHandle()
		{
			IntPtr window = NativeMethods.FindWindow("MsiDialogCloseClass", null);
			if (window == IntPtr.Zero)
			{
				window = NativeMethods.FindWindow("MsiDialogNoCloseClass", null);
			}

			return window;
		}

		public int CreateRecord(int fieldCount)
		{
			return NativeMethods.MsiCreateRecord((uint)fieldCount);
		}

		public uint RecordSetString(int record, int field, string value)
		{
			return NativeMethods.MsiRecordSetString(record, (uint)field, value);
		}

		public uint RecordSetInteger(int record, int field, int value)
		{
			return NativeMethods.MsiRecordSetInteger(record, (uint)field, value);
		}

		/// <summary>
		/// Sends the record to the installer; returns its answer (0 none, -1 error, else a dialog
		/// result such as IDOK).
		/// </summary>
		public uint MsiProcessMessage(uint messageType, int record)
		{
			return (uint)NativeMethods.MsiProcessMessage(_handle, messageType, record);
		}

		public uint MsiCloseHandle(int handle)
		{
			return NativeMethods.MsiCloseHandle(handle);
		}

		private static class NativeMethods
		{
			[DllImport("msi.dll", EntryPoint = "MsiGetPropertyW", CharSet = CharSet.Unicode, ExactSpelling = true)]
			internal static extern uint MsiGetProperty(int hInstall, string szName, StringBuilder szValueBuf, ref uint pcchValueBuf);

			[DllImport("msi.dll", EntryPoint = "MsiSetPropertyW", CharSet = CharSet.Unicode, ExactSpelling = true)]
			internal static extern uint MsiSetProperty(int hInstall, string szName, string szValue);

			[DllImport("msi.dll", ExactSpelling = true)]
			internal static extern int MsiCreateRecord(uint cParams);

			[DllImport("msi.dll", EntryPoint = "MsiRecordSetStringW", CharSet = CharSet.Unicode, ExactSpelling = true)]
			internal static extern uint MsiRecordSetString(int hRecord, uint iField, string szValue);

			[DllImport("msi.dll", ExactSpelling = true)]
			internal static extern uint MsiRecordSetInteger(int hRecord, uint iField, int iValue);

			[DllImport("msi.dll", ExactSpelling = true)]
			internal static extern int MsiProcessMessage(int hInstall, uint eMessageType, int hRecord);

			[DllImport("msi.dll", ExactSpelling = true)]
			internal static extern uint MsiCloseHandle(int hAny);

			[DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode, ExactSpelling = true)]
			internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
		}
	}
}
