using System;
using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
	public static class EFileTypeExtension
	{
		/// <summary>
		/// Sort index for Alpha is 1, Beta is 2, Release is 3, any other type is 0
		/// </summary>
		/// <param name="fileType"></param>
		/// <returns>an integer indicating file type sort index when sorting by stability</returns>
		public static Int32 SortIndex( this EFileType fileType )
		{
			// Types not listed sort as 0, below every named type.
			Int32 sortIndex = 0;
			switch ( fileType )
			{
				case EFileType.Alpha:
					sortIndex = 1;
					break;
				case EFileType.Beta:
					sortIndex = 2;
					break;
				case EFileType.Release:
					sortIndex = 3;
					break;
			}

			return sortIndex;
		}
	}
}
