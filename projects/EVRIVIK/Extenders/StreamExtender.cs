using System.IO;

namespace EVRIVIK.Extenders
{
	/// <summary>
	/// Useful stream and ReadOnlyStream state helpers
	/// </summary>
	public static class StreamExtender
	{
		#region Procedures & Functions

		/// <summary>
		/// Returns True if the stream is null, not readable or has no content
		/// </summary>
		/// <param name="stream">The stream to test</param>
		/// <returns>true if the stream is null, not readable or empty, otherwise false</returns>
		public static bool IsNullOrEmpty(this Stream stream)
		{
			// Reading Length throws on streams that cannot seek; the checks short-circuit, so a
			// null or unreadable stream never reaches it.
			if (stream == null || !stream.CanRead || stream.Length <= 0)
				return true;
			return false;
		}
		
		#endregion // Functions

	} // EOC
} // EON
