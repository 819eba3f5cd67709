/*
 * Builds a game instance in a new folder with one add-on, "foo", whose .toc lists foo.lua, then
 * scans it repeatedly and compares the cached results. Scan runs a full pass with a new
 * CFingerprintManager and returns the instance's cached entry for "foo"; Change rewrites foo.lua.
 * Each step compares against the first scan: an untouched folder gives back the same object, a
 * whitespace-only rewrite gives a new object with the same fingerprint, and changed code gives a
 * new fingerprint.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class FingerprintTests
	{
		/// <summary>
		/// Scans an add-on folder whose .toc includes a .lua file: an unchanged folder keeps its cached result, a
		/// changed file expires it; whitespace-only changes keep the fingerprint, changed content does not.
		/// </summary>
		[Fact]
		public void CachedScanExpiresOnChangeAndFingerprintIgnoresWhitespace()
		{
			CGame game = Client.FeedGame(1);
			DirectoryInfo install = Client.NewFolder("fingerprint");
			CGameInstance instance = new CGameInstance(9001, game.ID, "fingerprint", install.FullName, null);
			string module = Directory.CreateDirectory(Path.Combine(install.FullName, "interface", "addons", "foo")).FullName;
			File.WriteAllText(Path.Combine(module, "foo.toc"), "## Title: Foo\nfoo.lua\n");
			File.WriteAllText(Path.Combine(module, "foo.lua"), "local a = 1\nprint(a)\n");

			CScanResult first = Scan(instance);
			Assert.Same(first, Scan(instance));

			Change(module, "local  a=1\r\n\tprint( a )\r\n\r\n");
			CScanResult spaced = Scan(instance);
			Assert.NotSame(first, spaced);
			Assert.Equal(first.Fingerprint, spaced.Fingerprint);

			Change(module, "local a = 2\nprint(a)\n");
			Assert.NotEqual(first.Fingerprint, Scan(instance).Fingerprint);
		}

		private static void Change(string module, string lua)
		{
			// The pause puts the rewrite measurably after the previous scan, so that scan's cached
			// result can be seen as out of date.
			Thread.Sleep(50);
			File.WriteAllText(Path.Combine(module, "foo.lua"), lua);
		}

		private static CScanResult Scan(CGameInstance instance)
		{
			// A new manager on each call, so a reused result can only come from the instance's
			// CachedScans. WorkerReportsProgress is set because BackgroundWorker.ReportProgress
			// throws when it is false.
			new CFingerprintManager(instance).ScanAddons(new BackgroundWorker { WorkerReportsProgress = true });
			// Single throws unless exactly one cached entry is named "foo".
			CScanResult result = instance.CachedScans.Single(p => p.Foldername == "foo");
			Assert.Equal(EScanResultStatus.Success, result.Status);
			return result;
		}
	}
}
