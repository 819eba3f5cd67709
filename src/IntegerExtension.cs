using System;

namespace Dratavo.FenlaLia.Common
{
	public static class IntegerExtension
	{
		/// <summary>
		/// Converts an integer into a string format
		/// </summary>
		/// <param name="num">Extension property, the integer</param>
		/// <param name="singular">Singular string format. For example "{0} Hour"</param>
		/// <param name="plural">Plural string format. For example, "{0} Hours"</param>
		/// <returns></returns>
		public static String ToSingularOrPlural( this Int32 num, String singular, String plural )
		{
			// Only exactly 1 takes the singular form; 0 and negatives use plural, e.g. 0 gives "0
			// Hours".
			if ( num == 1 )
			{
				return string.Format( singular, num );
			}

			return string.Format( plural, num );
		}

		/// <summary>
		/// Converts an integer into a string format that can handle 0
		/// </summary>
		/// <param name="num">Extension property, the integer</param>
		/// <param name="singular">Singular string format. For example "{0} Hour"</param>
		/// <param name="plural">Plural string format. For example, "{0} Hours"</param>
		/// <param name="none">No items. For example, "{0} Hours"</param>
		/// <returns></returns>
		public static String ToSingularOrPluralOrNone( this Int32 num, String singular, String plural, String none )
		{
			// Zero takes the none format, 1 the singular, everything else including negatives the
			// plural.
			if ( num == 0 )
			{
				return string.Format( none, num );
			}
			else if ( num == 1 )
			{
				return string.Format( singular, num );
			}

			return string.Format( plural, num );
		}
	}
}
