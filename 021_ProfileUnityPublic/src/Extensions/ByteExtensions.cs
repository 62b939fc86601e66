namespace ProfileUnity.Public.Extensions {
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Text;
	using ProfileUnity.Public.Utility;

	/// <summary>
	/// Utility extensions on bytes
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class ByteExtensions {
		/// <summary>
		/// Converts a byte array to a string
		/// </summary>
		/// <param name="bytes">The bytes</param>
		/// <returns>The string converted from the byte stream</returns>
		public static string GetString(this byte[] bytes) {
			// On .NET Core and later, Encoding.Default is UTF-8 on every platform.
			return Encoding.Default.GetString(bytes);
		}

		/// <summary>
		/// Converts a byte array to a standard GUID string
		/// </summary>
		/// <param name="bytes">The bytes</param>
		/// <returns>The string converted from the byte stream</returns>
		public static string GetGuidString(this byte[] bytes) {
			// Each byte becomes two lowercase hex digits in array order, so 0x0A, 0xFF gives
			// "0aff". Sixteen bytes make 32 digits for ToEndianGuid.
			return bytes.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();
		}
	}
}
