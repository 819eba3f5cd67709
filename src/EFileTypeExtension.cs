using System;
using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
	public static class EFileTypeExtension
	{
		/// <summary>
		/// Sort index for Beta is 1, Release is 2, Alpha is 3, any other type is 0
		/// </summary>
		/// <param name="fileType"></param>
		/// <returns>an integer indicating file type sort index when sorting by stability</returns>
		public static Int32 SortIndex( this EFileType fileType )
		{
			// Types not listed sort as 0, below every named type.
			Int32 sortType = 0;
			switch ( fileType )
			{
				case EFileType.Beta:
					sortType = 1;
					break;
				case EFileType.Release:
					sortType = 2;
					break;
				case EFileType.Alpha:
					sortType = 3;
					break;
			}

			return sortType;
		}
	}
}
