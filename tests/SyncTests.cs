using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dratavo.AddOns;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Enumerations;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class SyncTests
	{
		/// <summary>
		/// A premium user's instance creates a group with a snapshot of its add-ons; a copy of that install (same
		/// instance Guid) joins it after one retry with a new Guid and takes the snapshot: the missing add-on is
		/// installed, the differing file updated, the add-on the group lacks auto-deleted. Changes made while
		/// ready are sent as transactions; both instances then leave the group, the first while the group still lists the other.
		/// </summary>
		[Fact]
		public void PremiumInstancesShareAGroupThroughSnapshotAndTransactions()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance a = Install("sync-a", null, 1011, 1021, 1041), b = null;
			try
			{
				a.SyncProfile.PreferenceEnabled = true;
				CServiceResponse<CSyncedGameInstance> created = Client.OnMain(() => a.SyncProfile.CreateGroup("group-" + CUtility.UniqueNumber));
				Assert.Equal(EServiceResponseStatus.Success, created.Status);
				int id = created.Value.InstanceID;
				Assert.Equal(new[] { "101:1011", "102:1021", "104:1041" }, Group(id));
				Assert.True(a.SyncProfile.IsReady);

				b = Install("sync-b", a, 1011, 1020, 1031);
				Assert.Equal(a.Guid, b.Guid);
				b.SyncProfile.PreferenceEnabled = true;
				b.SyncProfile.PreferenceAutoDelete = true;
				Assert.Equal(EServiceResponseStatus.Success, Client.OnMain(() => b.SyncProfile.JoinGroup(id, false)).Status);
				Assert.NotEqual(a.Guid, b.Guid);
				Assert.True(b.SyncProfile.IsReady);
				Assert.True(Client.WaitFor(() => Installed(b) == "101:1011 102:1021 104:1041" && Idle()), Installed(b));
				Assert.False(Directory.Exists(Path.Combine(b.AddOnPath.FullName, "questscroll")));
				Assert.True(File.Exists(Path.Combine(b.AddOnPath.FullName, "minimapper", "minimapper.toc")));

				Client.OnMain(() =>
				{
					CAddOnDatabase.Instance.UpdateCache(new List<int> { 105 }, false);
					b.InstallAddOn(105, CAddOnDatabase.Instance.GetAddOnFileById(105, 1051), false, false);
					b.UninstallAddOn(104, false, false, false);
					b.UpdateAddOn(102, CAddOnDatabase.Instance.GetAddOnFileById(102, 1020), false, false);
				});
				Assert.Equal(3, b.SyncProfile.Transactions.Count);
				Assert.Equal(EServiceResponseStatus.Success, Client.OnMain(() => b.SyncProfile.SaveTransactions()).Status);
				Assert.Empty(b.SyncProfile.Transactions);
				Assert.Equal(new[] { "101:1011", "102:1020", "105:1051" }, Group(id));

				Assert.Equal(EServiceResponseStatus.Success, Client.OnMain(() => a.SyncProfile.RemoveGroup(CSyncManager.Instance.ComputerID, a.Guid)).Status);
				Assert.False(a.SyncProfile.IsConfigured);
				Assert.Equal(EServiceResponseStatus.Success, Client.OnMain(() => b.SyncProfile.LeaveGroup()).Status);
				Assert.False(b.SyncProfile.IsConfigured);
				Assert.Null(CSyncManager.Instance.GetSyncedGameInstance(id));
				Assert.False(a.SyncProfile.IsReady);
			}
			finally
			{
				Remove(a);
				Remove(b);
			}
		}

		/// <summary>
		/// Joining a group whose snapshot holds an older file of a local add-on keeps the newer local file and sends
		/// it as an update; with auto-delete off an add-on the group lacks stays; a second name conflict is not
		/// retried. Queued transactions make ApplySnapshot answer PreApply; a batch the service refuses is queued again.
		/// </summary>
		[Fact]
		public void SnapshotKeepsNewerFilesAndRefusedTransactionsAreQueuedAgain()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance a = Install("sync-old", null, 1011, 1020), b = null;
			try
			{
				a.SyncProfile.PreferenceEnabled = true;
				int id = Client.OnMain(() => a.SyncProfile.CreateGroup("rules-" + CUtility.UniqueNumber)).Value.InstanceID;
				b = Install("sync-new", null, 1011, 1021, 1031);
				b.SyncProfile.PreferenceEnabled = true;
				Assert.Equal(EServiceResponseStatus.Success, Client.OnMain(() => b.SyncProfile.JoinGroup(id, false)).Status);
				Assert.Equal("101:1011 102:1021 103:1031", Installed(b));
				Assert.Equal(new[] { "101:1011", "102:1021" }, Group(id));
				Assert.True(Idle());

				string guid = b.Guid;
				Assert.Equal(EServiceResponseStatus.NameConflict, Client.OnMain(() => b.SyncProfile.JoinGroup(id, true)).Status);
				Assert.Equal(guid, b.Guid);

				b.SyncProfile.SaveTransaction(ESyncTransactionType.Installation, 104, 1041);
				Assert.Equal(EAddonSyncResult.PreApply, Client.OnMain(() => b.SyncProfile.ApplySnapshot()));
				Assert.Equal("101:1011 102:1021 103:1031", Installed(b));

				Client.OnMain(() =>
				{
					CSyncManager.Instance.LeaveGroup(id, CSyncManager.Instance.ComputerID, a.Guid);
					CSyncManager.Instance.LeaveGroup(id, CSyncManager.Instance.ComputerID, b.Guid);
				});
				Assert.Equal(EServiceResponseStatus.NotFound, Client.OnMain(() => b.SyncProfile.SaveTransactions()).Status);
				Assert.Equal(ESyncTransactionType.Installation, b.SyncProfile.Transactions.Single().Type);
			}
			finally
			{
				Remove(a);
				Remove(b);
			}
		}

		/// <summary>
		/// For a user without premium the profile of an instance in a group is not ready: installs queue no
		/// transaction, nothing is sent, the snapshot is not applied and the service's groups are not fetched.
		/// </summary>
		[Fact]
		public void NonPremiumProfileIsNotReadyAndSendsNothing()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance a = Install("sync-free", null, 1011);
			try
			{
				a.SyncProfile.PreferenceEnabled = true;
				int id = Client.OnMain(() => a.SyncProfile.CreateGroup("free-" + CUtility.UniqueNumber)).Value.InstanceID;
				Assert.True(a.SyncProfile.IsReady);
				try
				{
					Assert.True(Client.SignIn(Client.FreeUser, Client.FreePassword).IsSuccessful);
					Assert.False(a.SyncProfile.IsReady);
					Client.OnMain(() => a.UninstallAddOn(101, false, false, false));
					Assert.Empty(a.SyncProfile.Transactions);
					Assert.Equal(EAddonSyncResult.Failed, Client.OnMain(() => a.SyncProfile.ApplySnapshot()));
					Client.OnMain(() => CSyncManager.Instance.UpdateCache(true));
					Assert.Empty(CSyncManager.Instance.SyncedGameInstances);
				}
				finally
				{
					Assert.True(Client.SignIn().IsSuccessful);
				}
				// What the free user read is not kept: the premium user's groups come from the service.
				Assert.Contains(CSyncManager.Instance.SyncedGameInstances, p => p.InstanceID == id);
				Assert.Equal(new[] { "101:1011" }, Group(id));
				Client.OnMain(() => a.SyncProfile.LeaveGroup());
			}
			finally
			{
				Remove(a);
			}
		}

		/// <summary>
		/// A game install under a new folder holding the module folders of the given files, added the way the
		/// window adds a folder; like is an instance whose meta file (Guid) the copy takes over.
		/// </summary>
		internal static CGameInstance Install(string name, CGameInstance like, params int[] fileIds)
		{
			DirectoryInfo folder = Client.NewFolder(name);
			File.WriteAllText(Path.Combine(folder.FullName, "Wow.exe"), "");
			string addOns = Directory.CreateDirectory(Path.Combine(folder.FullName, "interface", "addons")).FullName;
			foreach (int fileId in fileIds)
				Client.CopyModules(fileId, addOns);
			if (like != null)
				File.Copy(CGameManager.GetMetaFilePath(like.InstallPath), CGameManager.GetMetaFilePath(folder.FullName));
			CGameInstance instance = Client.OnMain(() => CGameManager.Instance.AddGameFromFilePath(folder.FullName)).Instance;
			Assert.NotNull(instance);
			Assert.True(Client.WaitFor(() => instance.InstalledAddOns.Count == fileIds.Length && Idle()), "scan of " + name);
			return instance;
		}

		internal static void Remove(CGameInstance instance)
		{
			if (instance != null)
				Client.OnMain(() => CGameInstanceDatabase.Instance.GamesInstances.RemoveSafely(instance));
		}

		private static bool Idle()
		{
			return !CInstallManager.Instance.InstallQueue.Any(p => p.State != EInstallState.Finished && p.State != EInstallState.Failed) &&
				!CGameInstanceDatabase.Instance.GamesInstances.Any(p => p.IsScanning);
		}

		private static string Installed(CGameInstance instance)
		{
			return string.Join(" ", instance.InstalledAddOns.Select(p => p.Id + ":" + p.InstalledFile.Id).OrderBy(p => p));
		}

		private static string[] Group(int id)
		{
			CSyncManager.Instance.UpdateCache(true);
			return CSyncManager.Instance.GetSyncedGameInstance(id).Addons.Select(p => p.AddonID + ":" + p.FileID).OrderBy(p => p).ToArray();
		}
	}
}
