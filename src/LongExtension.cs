/*
 * Formats a byte count as MB, KB or Bytes, using the largest unit it reaches.
 */
using System;

namespace Dratavo.FenlaLia.Common
{
	public static class LongExtension
	{
		#region Constants

		private const float MEGABYTE_BYTES = 1048576f;
		private const float KILOBYTES_BYTES = 1024f;

		#endregion


		#region Public Methods

		public static String ToFriendlyByteSize(this Int64 value)
		{ return ToFriendlyByteSize(value, "#,##0.#", "#,##0.#", "#,##0.#"); }

		/// <summary>
		/// The unit is appended to the format string as literal text. Example: 1536 is under
		/// 1,048,576 but at least 1024, so 1536/1024 gives "1.5 KB"; 1023 gives "1,023 Bytes".
		/// </summary>
		public static String ToFriendlyByteSize(this Int64 value, String megabytesFormat, String kilobytesFormat, String bytesFormat)
		{
			float size = value;
			if (value >= MEGABYTE_BYTES)
			{ return (size / MEGABYTE_BYTES).ToString(megabytesFormat + " MB"); }
			if (value >= KILOBYTES_BYTES)
			{ return (size / KILOBYTES_BYTES).ToString(kilobytesFormat + " KB"); }
			return size.ToString(bytesFormat + " Bytes");
		}

		#endregion
	}
}
