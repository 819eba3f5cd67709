using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;

namespace Dratavo.FenlaLia.Tests
{
	/// <summary>
	/// The first game of stubs/data/games.xml as the Games feed delivers it (the stand-in's regular expression
	/// options), put in the game database under a test's own id; Remove takes it out again.
	/// </summary>
	public static class FeedGame
	{
		public static CGame Add(int id)
		{
			const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Multiline;
			CGame game = new CGame
			{
				ID = id, Name = "World of Warcraft", ExecutableFilename = "Wow.exe", LauncherFilename = "Launcher.exe",
				AddOnPath = @"interface\addons", DateModified = new DateTime(2024, 1, 15, 0, 0, 0, DateTimeKind.Utc),
				InitialInclusionRegex = new Regex(@"^([^/\\]+)[/\\]\1\.toc$", options),
				ExtraIncludeRegex = new Regex(@"^[^/\\]+[/\\]bindings\.xml$", options),
				ExcludedPaths = new List<string> { "blizzard_readme/readme.txt" },
				GameDetectionHints = new List<CGameDetectionHint>(),
				FileParsingRules = new List<CFileParsingRule>
				{
					new CFileParsingRule { FileExtension = ".toc", CommentStripRegex = new Regex(@"^##?[^\r\n]*$", options | RegexOptions.Singleline),
						InclusionRegex = new Regex(@"^\s*([^\r\n]+?\.(?:lua|xml))\s*$", options) },
					new CFileParsingRule { FileExtension = ".xml", CommentStripRegex = new Regex("<!--.*?-->", options | RegexOptions.Singleline),
						InclusionRegex = new Regex("<(?:Script|Include)\\s+file\\s*=\\s*\"([^\"]+)\"", options) }
				}
			};
			CGameDatabase.Instance.Games.Add(game);
			return game;
		}

		public static void Remove(CGame game)
		{
			CGameDatabase.Instance.Games.Remove(game);
		}
	}
}
