using System;
using System.Text.RegularExpressions;

namespace Dratavo.AddOns
{
	/// <summary>How files of one extension name the other files they include.</summary>
	[Serializable]
	public class CFileParsingRule
	{
		/// <summary>Lower case, with the leading dot.</summary>
		public string FileExtension { get; set; }
		public Regex CommentStripRegex
		{
			get { return CSerializableRegex.Get(mCommentStripRegex); }
			set { mCommentStripRegex = CSerializableRegex.From(value); }
		}
		private CSerializableRegex mCommentStripRegex;
		/// <summary>Group 1 captures the included path, relative to the including file's folder.</summary>
		public Regex InclusionRegex
		{
			get { return CSerializableRegex.Get(mInclusionRegex); }
			set { mInclusionRegex = CSerializableRegex.From(value); }
		}
		private CSerializableRegex mInclusionRegex;
	}
}
