using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;

namespace ProfileUnity.WindowsManagement.Extensions
{
	/// <summary>
	/// Reads ImagePath from HKLM. Any failure yields an empty string, because the catch swallows
	/// the exception.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public static class ServiceControllerExtensions
	{
		/// <summary>
		/// ServiceController does not expose the executable path, hence this extension method. It reads the
		/// service's ImagePath from the registry and returns it with environment variables expanded.
		/// </summary>
		/// <param name="serviceController"></param>
		/// <returns></returns>
		public static string GetExecutablePath(this ServiceController serviceController)
		{
			// Builds the service's key path under the current control set from the service name.
			string keyPath = @"SYSTEM\CurrentControlSet\Services\" + serviceController.ServiceName;
			RegistryKey localMachine = Registry.LocalMachine;
			string imagePath = "";
			try
			{
				// OpenSubKey returns null for a missing key. The null dereference that follows is
				// caught below, leaving the path empty.
				using (RegistryKey serviceKey = localMachine.OpenSubKey(keyPath))
				{
					// If the value is missing, GetValue returns null and ToString throws. That is
					// caught and the path stays empty.
					imagePath = serviceKey.GetValue("ImagePath").ToString();
					serviceKey.Close();
				}
			}
			catch (Exception)
			{
			}
			
			// Expands variables such as %SystemRoot% in the stored path. An empty input returns an
			// empty string.
			return Environment.ExpandEnvironmentVariables(imagePath);
		}
	}
}
