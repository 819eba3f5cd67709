using System;
using System.Collections.Generic;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class LatestFileTests
	{
		private static CAddOnFile File(int id, EFileType type, int day, int alternateFileId = 0, bool isAlternate = false)
		{
			return new CAddOnFile { Id = id, ReleaseType = type, FileDate = new DateTime(2024, 1, day), AlternateFileId = alternateFileId,
				IsAlternate = isAlternate, IsAvailable = true, Modules = new List<CAddOnModule>() };
		}

		// A release with an older alternate, then a newer beta and a newer alpha.
		private static readonly CAddOnFile Release = File(1, EFileType.Release, 2, 4), Beta = File(2, EFileType.Beta, 3),
			Alpha = File(3, EFileType.Alpha, 4), Alternate = File(4, EFileType.Release, 1, 0, true);

		private static readonly CAddOn AddOn = new CAddOn { Id = 9003, LatestFiles = new List<CAddOnFile> { Release, Beta, Alpha, Alternate } };

		/// <summary>
		/// The latest file is the newest one at least as stable as the release preference, or its alternate
		/// when alternates are preferred.
		/// </summary>
		[Fact]
		public void LatestFileFollowsReleaseAndAlternatePreferences()
		{
			Assert.Same(Release, AddOn.GetLatestFile(EFileType.Release, false, false));
			Assert.Same(Beta, AddOn.GetLatestFile(EFileType.Beta, false, false));
			Assert.Same(Alpha, AddOn.GetLatestFile(EFileType.Alpha, false, false));
			Assert.Same(Alternate, AddOn.GetLatestFile(EFileType.Release, true, false));
		}

		/// <summary>
		/// An installed release has an update once its game instance's preferences, pushed to its add-ons,
		/// allow a newer beta, or prefer the alternate of the release.
		/// </summary>
		[Fact]
		public void InstalledAddOnHasUpdateUnderItsInstancePreferences()
		{
			CGame game = Client.FeedGame(1);
			CGameInstance instance = new CGameInstance(9003, game.ID, "latest", Client.NewFolder("latest").FullName, null);
			CGameInstanceDatabase.Instance.GamesInstances.AddSafely(instance);
			try
			{
				CInstalledAddOn installed = new CInstalledAddOn(AddOn.Id, Release, instance.Id) { ParentAddOn = AddOn };
				// Read first, before a scan finishing elsewhere can read (and compute) the latest file at the same time.
				Assert.False(installed.HasUpdate);
				instance.InstalledAddOns.AddSafely(installed);

				instance.PreferenceReleaseType = EFileType.Beta;
				instance.ResetReleasePreference();
				Assert.True(installed.HasUpdate);

				instance.PreferenceReleaseType = EFileType.Release;
				instance.ResetReleasePreference();
				Assert.False(installed.HasUpdate);
				instance.PreferenceAlternateFile = true;
				instance.ResetPreferenceAlternateFile();
				Assert.True(installed.HasUpdate);
			}
			finally
			{
				CGameInstanceDatabase.Instance.GamesInstances.RemoveSafely(instance);
			}
		}
	}
}
