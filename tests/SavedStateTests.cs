using System;
using System.IO;
using System.Linq;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class SavedStateTests
	{
		/// <summary>
		/// An instance with its installed add-ons, its own and its add-ons' preferences and its cached scans comes back
		/// when the databases FenlaLia.exe saves at its end are loaded again by the startup's instance database task.
		/// </summary>
		[Fact]
		public void InstancesAddOnsPreferencesAndCachedScansComeBackAfterARestart()
		{
			Client.SignIn();
			DirectoryInfo folder = GameDetectionTests.MakeGame(Client.NewFolder("saved"), "Wow.exe");
			string addOns = Path.Combine(folder.FullName, "interface", "addons");
			foreach (int file in new[] { 1011, 1020, 1031 })
				Client.CopyModules(file, addOns);
			CGameInstance instance = Client.OnMain(() => CGameManager.Instance.AddGameFromFilePath(folder.FullName)).Instance;
			Assert.True(Client.WaitFor(() => !instance.IsScanning && instance.InstalledAddOns.Count == 3));
			Client.OnMain(() =>
			{
				instance.PreferenceAlternateFile = true;
				instance.PreferenceProcessFileCommands = false;
				instance.GetAddOnById(102).Ignored = true;
				instance.GetAddOnById(103).PreferenceReleaseType = EFileType.Beta;
				// A lost entry saved as null is dropped by the instance's cleanup at the next start.
				instance.InstalledAddOns.Add(null);
				CCoreManager.SaveToDisk(true);
				instance.InstalledAddOns.Remove(null);
			});

			CGameInstanceDatabase reloaded = new CGameInstanceDatabase();
			Assert.True(reloaded.Initialize());
			CGameInstance back = reloaded.GamesInstances.Single(p => p.InstallPath == folder.FullName);
			Assert.Equal(new object[] { instance.Id, instance.Name, instance.Guid, true, false },
				new object[] { back.Id, back.Name, back.Guid, back.PreferenceAlternateFile, back.PreferenceProcessFileCommands });
			Assert.Equal(new[] { "LibStubby 1011 Up to Date Release", "DamageTally 1020 Ignored Release", "QuestScroll 1031 New Version Available Beta" },
				back.InstalledAddOns.OrderBy(p => p.Id).Select(p => p.Name + " " + p.InstalledFile.Id + " " + p.StatusText + " " + p.PreferenceReleaseType));
			Assert.NotEmpty(back.CachedScans);
			Assert.Equal(instance.CachedScans.Select(p => p.Foldername + p.Fingerprint + p.Status), back.CachedScans.Select(p => p.Foldername + p.Fingerprint + p.Status));
		}
	}
}
