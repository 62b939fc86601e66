namespace ProfileUnity.Public.Extensions {
	using System;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// Utility extensions on DateTimes
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class DateTimeExtensions {
		/// <summary>
		/// Remove milliseconds from a DateTime, which is useful for comparison
		/// </summary>
		/// <param name="dateTime">The DateTime</param>
		/// <returns>The DateTime</returns>
		public static DateTime RemoveMilliseconds(this DateTime dateTime) {
			// Only the whole-millisecond part is removed. Ticks below a millisecond stay, so two
			// values can still differ afterwards.
			return dateTime.AddMilliseconds(-dateTime.Millisecond);
		}

		/// <summary>
		/// Converts a DateTime to a file name
		/// </summary>
		/// <param name="dateTime">The DateTime</param>
		/// <returns>String</returns>
		public static string ToFilename(this DateTime dateTime) {
			// Gives 15 characters with a literal T and a 24-hour clock. The fixed-width digits
			// make these names sort chronologically.
			return dateTime.ToString("yyyyMMdd\\THHmmss");
		}

		/// <summary>
		/// To preferred reading
		/// </summary>
		/// <param name="dateTime">The DateTime</param>
		/// <returns>a string representing the date</returns>
		public static string ToPreferredLabel(this DateTime dateTime) {
			// In a custom format, ':' is the culture's time separator, so that part follows the
			// current culture.
			return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
		}
	}
}
