/*
 * Tests how a game instance turns its add-on folders into matched add-ons. The first test copies
 * and edits module files, runs /addonupdatecheck and waits for UpdateCheckCompleted. It then
 * checks each add-on's status text and looks for a new usage profile line in stubs.log. The second
 * test calls CGameInstance's two private match filters by reflection, on matches built by Match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class UpdateCheckTests
	{
		/// <summary>
		/// /addonupdatecheck turns exact, partial, fuzzy and repository matches of an instance's add-on folders into
		/// installed add-ons with their status, completes and sends the usage profile to the service.
		/// </summary>
		[Fact]
		public void UpdateCheckCommandListsMatchedAddOnsAndSendsTheUsageProfile()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			DirectoryInfo folder = Client.NewFolder("updatecheck");
			string addOns = Directory.CreateDirectory(Path.Combine(folder.FullName, "interface", "addons")).FullName;
			File.WriteAllText(Path.Combine(folder.FullName, "Wow.exe"), "");
			// Scanned before the add-on folders are copied in, so the update check is what finds
			// them.
			CGameInstance instance = NewInstance(folder);

			foreach (int file in new[] { 1011, 1020, 1031, 1041, 1051 })
				Client.CopyModules(file, addOns);
			// Appending changes these files' contents: the expected list reports UnitFramed as
			// Modified and QuestScroll as Unconfirmed.
			File.AppendAllText(Path.Combine(addOns, "unitframed_party", "party.lua"), "-- changed\n");
			File.AppendAllText(Path.Combine(addOns, "questscroll", "questscroll.lua"), "-- changed\n");
			File.AppendAllText(Path.Combine(addOns, "minimapper", "minimapper.lua"), "-- work in progress\n");
			// This git config with a remote origin, plus the edit above, gives MiniMapper the
			// Working Copy status.
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(addOns, "minimapper", ".git")).FullName, "config"),
				"[remote \"origin\"]\n\turl = git@git.curseforge.com:wow/minimapper/mainline.git\n");

			int profiles = UsageProfiles().Count;
			bool completed = false;
			EventHandler done = (s, e) => completed = true;
			CGameInstanceDatabase.Instance.UpdateCheckCompleted += done;
			try
			{
				Client.OnMain(() => CCommandProcessor.ProcessCommand(new[] { "/addonupdatecheck" }));
				Assert.True(Client.WaitFor(() => completed));
			}
			finally
			{
				CGameInstanceDatabase.Instance.UpdateCheckCompleted -= done;
			}

			// DamageTally comes from file 1020 rather than 1021, so it reports New Version
			// Available.
			Assert.Equal(new[] { "LibStubby: Up to Date", "DamageTally: New Version Available", "QuestScroll: Unconfirmed", "MiniMapper: Working Copy", "UnitFramed: Modified" },
				Client.OnMain(() => instance.InstalledAddOns.OrderBy(p => p.Id).Select(p => p.Name + ": " + p.StatusText).ToList()));
			Assert.True(Client.WaitFor(() => UsageProfiles().Count > profiles, 20));
			string profile = UsageProfiles().Last();
			Assert.All(new[] { 101, 102, 103, 104, 105 }, id => Assert.Contains(">" + id + "</", profile));
		}

		/// <summary>
		/// The client drops a fingerprint match unless all module folders (one or two modules) or 75% of them,
		/// rounded half away from zero (three or more), exist; and a fuzzy match when a module folder is missing or
		/// the add-on already has a fingerprint match.
		/// </summary>
		[Fact]
		public void MatchesWhoseModuleFoldersAreMissingAreDropped()
		{
			CGame game = Client.FeedGame(1);
			CGameInstance instance = new CGameInstance(9004, game.ID, "matchcheck", Client.NewFolder("matchcheck").FullName, null);
			foreach (string module in new[] { "a", "b", "c", "d", "e" })
				Directory.CreateDirectory(Path.Combine(instance.AddOnPath.FullName, module));

			// Folders a to e are present. With one or two modules all must exist, so 1 stays and 2
			// goes. Three modules need 2 (2.25 rounded), so 3 stays and 4 goes. Five need 4
			// (3.75), so 5 stays and 6 goes. Six need 5 (4.5 rounded away from zero), so 7 stays
			// and 8 goes.
			List<CFingerprintMatch> matches = new List<CFingerprintMatch>
			{
				Match<CFingerprintMatch>(1, "a"), Match<CFingerprintMatch>(2, "a", "x"),
				Match<CFingerprintMatch>(3, "a", "b", "x"), Match<CFingerprintMatch>(4, "a", "x", "y"),
				Match<CFingerprintMatch>(5, "a", "b", "c", "d", "x"), Match<CFingerprintMatch>(6, "a", "b", "c", "x", "y"),
				Match<CFingerprintMatch>(7, "a", "b", "c", "d", "e", "x"), Match<CFingerprintMatch>(8, "a", "b", "c", "d", "x", "y")
			};
			// The filter removes entries from the list passed in, so the same list is checked
			// afterwards.
			Invoke(instance, "ProcessIncorrectMatches", matches);
			Assert.Equal(new[] { 1, 3, 5, 7 }, matches.Select(p => p.Id));

			CFingerprintMatchResult result = new CFingerprintMatchResult
			{
				ExactMatches = new List<CFingerprintMatch> { Match<CFingerprintMatch>(1, "a") },
				PartialMatches = new List<CFingerprintMatch> { Match<CFingerprintMatch>(3, "a", "b") }
			};
			// 1 already has an exact match and 3 a partial one, and 9 names the missing folder x,
			// so only 10 stays.
			List<CFuzzyMatch> fuzzy = new List<CFuzzyMatch>
			{
				Match<CFuzzyMatch>(1, "a"), Match<CFuzzyMatch>(3, "b"), Match<CFuzzyMatch>(9, "a", "x"), Match<CFuzzyMatch>(10, "a", "b", "c")
			};
			// The lower-case name selects the other private filter, which takes the fuzzy list and
			// the fingerprint result.
			Invoke(instance, "processIncorrectMatches", fuzzy, result);
			Assert.Equal(new[] { 10 }, fuzzy.Select(p => p.Id));
		}

		/// <summary>
		/// Adds the game folder as the window does and waits for the scan the add starts.
		/// </summary>
		internal static CGameInstance NewInstance(DirectoryInfo folder)
		{
			bool scanned = false;
			// The database-wide ScanCompleted can come from other instances, so only a sender with
			// this folder's InstallPath counts.
			EventHandler done = (s, e) => scanned |= ((CGameInstance)s).InstallPath == folder.FullName;
			CGameInstanceDatabase.Instance.ScanCompleted += done;
			try
			{
				CGameInstance instance = Client.OnMain(() => CGameManager.Instance.AddGameFromFilePath(folder.FullName)).Instance;
				Assert.True(Client.WaitFor(() => scanned));
				return instance;
			}
			finally
			{
				CGameInstanceDatabase.Instance.ScanCompleted -= done;
			}
		}

		private static T Match<T>(int id, params string[] modules) where T : new()
		{
			CAddOnFile file = new CAddOnFile { Id = id * 10, Modules = modules.Select(p => new CAddOnModule { Foldername = p }).ToList() };
			T match = new T();
			// The new() constraint gives no members, so Id and File are set by reflection for
			// either match type.
			typeof(T).GetProperty("Id").SetValue(match, id);
			typeof(T).GetProperty("File").SetValue(match, file);
			return match;
		}

		private static void Invoke(CGameInstance instance, string method, params object[] args)
		{
			typeof(CGameInstance).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(instance, args);
		}

		/// <summary>
		/// The usage profiles the stand-in has logged (it logs each one it receives).
		/// </summary>
		private static List<string> UsageProfiles()
		{
			string log = Path.Combine(Environment.GetEnvironmentVariable("FENLALIA_RUN"), "stubs.log");
			// FileShare.ReadWrite allows reading while the log is still open for writing; only the
			// premium user's usage profile lines are kept.
			using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new StreamReader(stream).ReadToEnd().Split('\n').Where(p => p.Contains("] usage profile of " + Client.PremiumUser + ":")).ToList();
		}
	}
}
