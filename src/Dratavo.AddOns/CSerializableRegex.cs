using System;
using System.Text.RegularExpressions;

namespace Dratavo.AddOns
{
	/// <summary>
	/// Keeps a Regex through BinaryFormatter as its pattern and options (Mono's Regex is not
	/// serializable); the Regex is rebuilt on first use.
	/// </summary>
	[Serializable]
	internal sealed class CSerializableRegex
	{
		private string mPattern;
		private RegexOptions mOptions;
		[NonSerialized] private Regex mRegex;

		public static CSerializableRegex From(Regex regex)
		{
			return regex == null ? null : new CSerializableRegex { mPattern = regex.ToString(), mOptions = regex.Options, mRegex = regex };
		}

		public static Regex Get(CSerializableRegex stored)
		{
			return stored == null ? null : stored.mRegex ?? (stored.mRegex = new Regex(stored.mPattern, stored.mOptions));
		}
	}
}
