using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Enumerations;
using Dratavo.MurmurHash;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class BackupTests
	{
		private const string SavedVariables = "myaccount/savedvariables/questscroll.lua", Content = "QuestScrollDB = { sorted = true }\n";

		/// <summary>
		/// The group's backup, uploaded through the backup service, is downloaded and extracted into the game's
		/// settings folder; a second restore finds the local files matching the backup's fingerprint.
		/// </summary>
		[Fact]
		public void GroupBackupIsRestoredIntoTheSettingsFolder()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance a = SyncTests.Install("backup", null);
			try
			{
				a.SyncProfile.PreferenceEnabled = true;
				int id = Client.OnMain(() => a.SyncProfile.CreateGroup("backup-" + CUtility.UniqueNumber)).Value.InstanceID;
				Upload(id, Fingerprint(Content), SavedVariables);
				Assert.True(a.SyncProfile.BackupsAvailable);

				Assert.Equal(ERestoreBackupResult.Restored, Client.OnMain(() => a.SyncProfile.RestoreBackup()));
				Assert.Equal(Content, File.ReadAllText(Path.Combine(a.InstallPath, "wtf", "account", SavedVariables)));
				Assert.Equal(ERestoreBackupResult.AlreadyRestored, Client.OnMain(() => a.SyncProfile.RestoreBackup()));

				Client.OnMain(() => a.SyncProfile.LeaveGroup());
			}
			finally
			{
				SyncTests.Remove(a);
			}
		}

		/// <summary>
		/// A profile in no group restores nothing, a group without a backup gives WebClientException, and a zip
		/// entry escaping the settings folder is skipped while the others are extracted. A game without a settings
		/// folder has no settings files.
		/// </summary>
		[Fact]
		public void RestoreNeedsAGroupAndABackupAndSkipsEntriesOutsideTheSettingsFolder()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance a = SyncTests.Install("restore", null);
			try
			{
				a.SyncProfile.PreferenceEnabled = true;
				Assert.Equal(ERestoreBackupResult.Failed, Client.OnMain(() => a.SyncProfile.RestoreBackup()));
				int id = Client.OnMain(() => a.SyncProfile.CreateGroup("restore-" + CUtility.UniqueNumber)).Value.InstanceID;
				Assert.Equal(ERestoreBackupResult.WebClientException, Client.OnMain(() => a.SyncProfile.RestoreBackup()));

				Upload(id, 0, "../escaped.lua", SavedVariables);
				Assert.Equal(ERestoreBackupResult.Restored, Client.OnMain(() => a.SyncProfile.RestoreBackup()));
				Assert.True(File.Exists(Path.Combine(a.InstallPath, "wtf", "account", SavedVariables)));
				Assert.False(File.Exists(Path.Combine(a.InstallPath, "escaped.lua")) || File.Exists(Path.Combine(a.InstallPath, "wtf", "escaped.lua")));
				Client.OnMain(() => a.SyncProfile.LeaveGroup());
				Assert.Empty(new CGame().GetAllSettingsFiles(a.InstallPath, true));
			}
			finally
			{
				SyncTests.Remove(a);
			}
		}

		private static void Upload(int id, long fingerprint, params string[] entries)
		{
			MemoryStream zip = new MemoryStream();
			using (ZipOutputStream output = new ZipOutputStream(zip) { IsStreamOwner = false })
			{
				foreach (string entry in entries)
				{
					output.PutNextEntry(new ZipEntry(entry));
					byte[] bytes = Encoding.UTF8.GetBytes(Content);
					output.Write(bytes, 0, bytes.Length);
				}
			}
			zip.Position = 0;
			Client.OnMain(() =>
			{
				CServiceProxy.Instance.SaveBackup(fingerprint, id, 1080, 1920, zip);
				CSyncManager.Instance.UpdateCache(true);
			});
		}

		/// <summary>
		/// The fingerprint the client computes over settings files with these contents.
		/// </summary>
		private static long Fingerprint(params string[] contents)
		{
			List<long> hashes = contents.Select(c => { byte[] b = Encoding.UTF8.GetBytes(c); return (long)MurmurHash2.GetHashCode(ref b, b.Length, 1); }).ToList();
			hashes.Sort();
			byte[] all = Encoding.ASCII.GetBytes(string.Concat(hashes));
			return MurmurHash2.GetHashCode(ref all, all.Length, 1);
		}
	}
}
