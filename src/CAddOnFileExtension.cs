using System;
using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
	public static class CAddOnFileExtension
	{
		/// <summary>
		/// Returns whether the current <see cref="CAddOnFile" /> meets
		///		the requirements for the specified <see cref="EFileType" />
		/// </summary>
		/// <param name="file"></param>
		/// <param name="releaseType">The minimum <see cref="EFileType" />, release type is valid</param>
		/// <returns>If returns <value>true</value> if the <see cref="CAddOnFile"/> meets or exceeds the <paramref name="releaseType" /></returns>
		public static Boolean IsAcceptable( this CAddOnFile file, EFileType releaseType )
		{
			// Compares by SortIndex, so with Beta asked for, Beta and Release files pass and
			// Alpha does not.
			return file.ReleaseType.SortIndex() >= releaseType.SortIndex();
		}
	}
}
