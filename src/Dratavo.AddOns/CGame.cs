using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Dratavo.AddOns
{
	/// <summary>A supported game, from the Games feed. Helpers are in CGameExtension.</summary>
	[Serializable]
	public class CGame
	{
		public int ID { get; set; }
		public string Name { get; set; }
		/// <summary>File that must exist directly in the install folder.</summary>
		public string ExecutableFilename { get; set; }
		public string LauncherFilename { get; set; }
		/// <summary>Add-on folder, relative to the install folder.</summary>
		public string AddOnPath { get; set; }
		/// <summary>0 when the game has no profiler add-on.</summary>
		public int ProfilerAddOnId { get; set; }
		/// <summary>UTC; scans older than this are redone.</summary>
		public DateTime DateModified { get; set; }
		public List<CFileParsingRule> FileParsingRules { get; set; }
		/// <summary>Tested against file paths relative to AddOnPath.</summary>
		public Regex InitialInclusionRegex
		{
			get { return CSerializableRegex.Get(mInitialInclusionRegex); }
			set { mInitialInclusionRegex = CSerializableRegex.From(value); }
		}
		private CSerializableRegex mInitialInclusionRegex;
		public Regex ExtraIncludeRegex
		{
			get { return CSerializableRegex.Get(mExtraIncludeRegex); }
			set { mExtraIncludeRegex = CSerializableRegex.From(value); }
		}
		private CSerializableRegex mExtraIncludeRegex;
		/// <summary>File paths relative to AddOnPath that never count in a fingerprint.</summary>
		public List<string> ExcludedPaths { get; set; }
		public List<CGameDetectionHint> GameDetectionHints { get; set; }
		/// <summary>Relative to the install folder; null when settings backups are not supported.</summary>
		public string AddOnSettingsStartingFolder { get; set; }
		public string AddOnSettingsFolderFilter { get; set; }
		/// <summary>';'-separated patterns in which '*' stands for the module name.</summary>
		public string AddOnSettingsFileFilter { get; set; }
	}
}
