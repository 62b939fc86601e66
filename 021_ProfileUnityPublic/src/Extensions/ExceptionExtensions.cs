namespace ProfileUnity.Public.Extensions {
	using System;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// Utility extensions on exceptions
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class ExceptionExtensions {
		/// <summary>
		/// Gets the inner most exception, which is usually the one that is the cause of all the other exceptions
		/// </summary>
		/// <param name="value">The exception</param>
		/// <returns>The inner most exception, which may be itself if no inner exceptions</returns>
		public static Exception InnerMostException(this Exception value) {
			var exception = value;
			// Follows InnerException only. For an AggregateException, that is just the first inner
			// exception's chain.
			while (exception.InnerException != null) {
				exception = exception.InnerException;
			}

			return exception;
		}

		/// <summary>
		/// Gets the inner most exception's message
		/// </summary>
		/// <param name="value">The exception</param>
		/// <returns>The message of the inner most exception (usually the source of all the other exception messages)</returns>
		public static string InnerMostMessage(this Exception value) {
			// Outer messages are dropped, and only the deepest exception's message is returned.
			return value.InnerMostException().Message;
		}
	}
}
