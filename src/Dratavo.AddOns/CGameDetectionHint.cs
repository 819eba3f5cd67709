using System;

namespace Dratavo.AddOns
{
	[Serializable]
	public class CGameDetectionHint
	{
		public EHintType HintType { get; set; }
		/// <summary>Registry: the key name. FilePath: a folder whose segments may be %ENVVAR%.</summary>
		public string HintPath { get; set; }
		/// <summary>Registry: the value name. FilePath: a file that must exist in the folder (optional).</summary>
		public string HintKey { get; set; }
	}
}
