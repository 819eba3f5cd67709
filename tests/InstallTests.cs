/*
 * Drives the install queue end to end for a signed-in user. Each test builds a new game folder
 * with NewInstance, which can pre-fill it with the module folders of given file ids. It then
 * queues installs, updates or uninstalls on the main dispatcher and polls Idle until
 * CInstallManager holds nothing for that instance and no scan runs. AddOnFile refreshes the
 * add-on's cache entry before looking up a file. Copy clones a file with another download address,
 * so failures can be provoked without changing the database's own file objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Enumerations;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class InstallTests
	{
		/// <summary>
		/// DamageTally installs through the queue with its required LibStubby, updates to 2.0 and uninstalls with
		/// LibStubby and its saved settings file.
		/// </summary>
		[Fact]
		public void InstallUpdateUninstallThroughTheQueue()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance instance = NewInstance("install");
			string addOns = instance.AddOnPath.FullName;
			// A saved-variables file named after the add-on, in the account folder where the
			// uninstall at the end must delete it.
			string saved = Path.Combine(Directory.CreateDirectory(Path.Combine(instance.InstallPath, "wtf", "account", "kelda", "savedvariables")).FullName, "damagetally.lua");
			File.WriteAllText(saved, "DamageTallyDB = {}");

			// This only queues the work; the files exist once Idle turns true, which is why
			// WaitFor polls it.
			Client.OnMain(() => instance.InstallAddOn(102, AddOnFile(102, 1020), true, false));
			Assert.True(Client.WaitFor(() => Idle(instance)));
			Assert.Contains("1.9", File.ReadAllText(Path.Combine(addOns, "damagetally", "damagetally.toc")));
			Assert.True(File.Exists(Path.Combine(addOns, "damagetally_options", "options.lua")));
			Assert.True(File.Exists(Path.Combine(addOns, "libstubby", "libstubby.toc")));
			// 101 appears without being asked for, pulled in as DamageTally's required dependency;
			// OrderBy makes the check independent of install order.
			Assert.Equal(new[] { 101, 102 }, instance.InstalledAddOns.Select(p => p.Id).OrderBy(p => p));

			Client.OnMain(() => instance.UpdateAddOn(102, AddOnFile(102, 1021), true, false));
			Assert.True(Client.WaitFor(() => Idle(instance)));
			Assert.Contains("2.0", File.ReadAllText(Path.Combine(addOns, "damagetally", "damagetally.toc")));
			Assert.Equal(1021, instance.GetAddOnById(102).InstalledFile.Id);
			Assert.Equal("Recently Updated", instance.GetAddOnById(102).StatusText);

			// This call removes LibStubby and the saved file as well, as the three checks below
			// require; compare the calls in UninstallKeepsDependenciesOthersNeed, which keep them.
			Assert.True(Client.OnMain(() => instance.UninstallAddOn(102, false, true, true)));
			Assert.Empty(Directory.GetDirectories(addOns));
			Assert.Empty(instance.InstalledAddOns);
			Assert.False(File.Exists(saved));

			// Runes of Magic keeps the settings files directly in its starting folder, which has no subfolders.
			DirectoryInfo settings = Directory.CreateDirectory(Path.Combine(Client.NewFolder("rom-settings").FullName, "settings"));
			File.WriteAllText(Path.Combine(settings.FullName, "damagetally.lua"), "DamageTallyDB = {}");
			// The parent folder is passed, and the file sits in its settings subfolder.
			Client.FeedGame(2).DeleteSavedVariables(settings.Parent.FullName, "damagetally");
			Assert.Empty(settings.GetFiles());
		}

		/// <summary>
		/// A free user's queue runs one task at a time and keeps starting the next until all are installed;
		/// the download manager mirrors the tasks, counts the running ones and clears the finished ones.
		/// </summary>
		[Fact]
		public void FreeUserQueueRunsOneAtATimeToTheEnd()
		{
			try
			{
				Assert.True(Client.SignIn(Client.FreeUser, Client.FreePassword).IsSuccessful);
				// A limit of one is the precondition for the mostRunning check below.
				Assert.Equal(1, CInstallManager.Instance.ThreadLimit);
				// Clearing first keeps tasks from earlier tests out of the count of three.
				CDownloadManager downloads = Client.OnMain(() => { CDownloadManager.Instance.ClearList(); return CDownloadManager.Instance; });
				CGameInstance instance = NewInstance("queue");
				CAddOnFile[] files = { AddOnFile(103, 1031), AddOnFile(104, 1041), AddOnFile(105, 1051) };
				int started = 0, mostRunning = 0;
				// The handler goes through the main thread, so only that thread touches the
				// counters. Each start samples how many tasks are downloading or unzipping;
				// finished, failed or waiting tasks are not counted.
				EventHandler onStarted = (s, e) => Client.OnMain(() =>
				{
					started++;
					mostRunning = Math.Max(mostRunning, CInstallManager.Instance.InstallQueue.Count(p => p.State == EInstallState.StartingDownload || p.State == EInstallState.Downloading || p.State == EInstallState.Unzipping));
				});
				CInstallManager.Instance.InstallStarted += onStarted;
				try
				{
					Client.OnMain(() =>
					{
						// Add-ons 103, 104 and 105 are paired with files 1031, 1041 and 1051.
						for (int i = 0; i < files.Length; i++)
							instance.InstallAddOn(103 + i, files[i], true, false);
						// Checked in the same dispatcher call as the queuing, so no task can have
						// been cleared yet.
						Assert.Equal(3, downloads.Tasks.Count);
						Assert.True(downloads.TaskCount > 0);
					});
					Assert.True(Client.WaitFor(() => Idle(instance)));
				}
				finally
				{
					CInstallManager.Instance.InstallStarted -= onStarted;
				}
				Assert.Equal(3, started);
				// With three starts, a peak of one shows that no two tasks ever overlapped.
				Assert.Equal(1, mostRunning);
				Assert.Equal(new[] { 1031, 1041, 1051 }, instance.InstalledAddOns.Select(p => p.InstalledFile.Id).OrderBy(p => p));
				Assert.All(new[] { "questscroll", "minimapper", "unitframed" }, p => Assert.True(Directory.Exists(Path.Combine(instance.AddOnPath.FullName, p))));
				Client.OnMain(() =>
				{
					// Finished tasks stay listed but are no longer counted; only ClearList removes
					// them.
					Assert.Equal(0, downloads.TaskCount);
					Assert.All(downloads.Tasks, p => Assert.Equal(EInstallState.Finished, p.State));
					downloads.ClearList();
					Assert.Empty(downloads.Tasks);
				});
			}
			finally
			{
				// Signs back in as the premium default, so later tests do not run as the free
				// user.
				Client.SignIn();
			}
		}

		/// <summary>
		/// An update whose link the file host refuses (403), whose address is not a valid one or whose package does
		/// not unzip fails and keeps the installed files; a failed new install is taken off the list again.
		/// </summary>
		[Fact]
		public void BrokenDownloadOrPackageFailsAndKeepsTheFiles()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			// Starts with DamageTally 1.9 already on disk (file 1020) alongside module file 1011.
			CGameInstance instance = NewInstance("broken", "Wow.exe", 1020, 1011);
			string toc = Path.Combine(instance.AddOnPath.FullName, "damagetally", "damagetally.toc");
			CAddOnFile update = AddOnFile(102, 1021);
			// The first address is refused by the file host, the second is no valid address, and
			// the third downloads a zip that is not an add-on package. Only the third reaches
			// unzipping, as the expected status text below shows.
			foreach (string url in new[] { update.DownloadURL + "?mirror=1", "damagetally-2.0.zip", "http://clientupdate.example/feed/Games.zip" })
			{
				// Queue takes the instance's last task in the same call, so it is the one just
				// queued.
				CInstallTask task = Queue(instance, () => instance.UpdateAddOn(102, Copy(update, url), true, true));
				Assert.True(Client.WaitFor(() => Idle(instance)));
				Assert.Equal(EInstallState.Failed, task.State);
				Assert.Equal(url.EndsWith("Games.zip") ? "Unzipping Failed" : "Download Failed", task.StatusText);
				// After each failure the old files and the recorded installed file must both be
				// unchanged.
				Assert.Contains("1.9", File.ReadAllText(toc));
				Assert.Equal(1020, instance.GetAddOnById(102).InstalledFile.Id);
			}

			CAddOnFile quest = AddOnFile(103, 1031);
			// The same refused address on a new install: the failed task must leave add-on 103
			// uninstalled.
			CInstallTask fresh = Queue(instance, () => instance.InstallAddOn(103, Copy(quest, quest.DownloadURL + "?mirror=1"), true, false));
			Assert.True(Client.WaitFor(() => Idle(instance)));
			Assert.Equal(EInstallState.Failed, fresh.State);
			Assert.False(instance.AddOnIsInstalled(103));
		}

		/// <summary>
		/// UpdateAll leaves out an add-on that is ignored, a working copy, unconfirmed or modified (and, for the
		/// automatic update, one that does not want it), and updates it otherwise.
		/// </summary>
		[Fact]
		public void UpdateAllSkipsIgnoredWorkingCopiesUnconfirmedAndModified()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance instance = NewInstance("updateall", "Wow.exe", 1020, 1011);
			CInstalledAddOn addOn = instance.GetAddOnById(102);
			Assert.True(addOn.HasUpdate);
			// Each flag is set alone, checked to queue nothing, then cleared, so the next flag is
			// tested on its own. All of this runs in one dispatcher call.
			Action<bool>[] flags = { v => addOn.Ignored = v, v => addOn.IsWorkingCopy = v, v => addOn.IsFuzzyMatch = v, v => addOn.IsModified = v };
			Client.OnMain(() =>
			{
				foreach (Action<bool> flag in flags)
				{
					flag(true);
					instance.UpdateAll(false);
					Assert.Equal(0, CInstallManager.Instance.SafelyGetCountByInstance(instance.Id));
					flag(false);
				}
				// Switched off, this blocks only the automatic run, UpdateAll(true); the manual
				// UpdateAll(false) after it still queues the update to 1021.
				addOn.PreferenceAutoInstallUpdates = false;
				instance.UpdateAll(true);
				Assert.Equal(0, CInstallManager.Instance.SafelyGetCountByInstance(instance.Id));
				instance.UpdateAll(false);
			});
			Assert.True(Client.WaitFor(() => Idle(instance)));
			Assert.Equal(1021, addOn.InstalledFile.Id);
			Assert.Contains("2.0", File.ReadAllText(Path.Combine(instance.AddOnPath.FullName, "damagetally", "damagetally.toc")));
		}

		/// <summary>
		/// Uninstalling keeps a required dependency another installed add-on still needs, and keeps every
		/// dependency when not asked to remove them.
		/// </summary>
		[Fact]
		public void UninstallKeepsDependenciesOthersNeed()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance instance = NewInstance("refcount", "Wow.exe", 1020, 1011);
			CAddOnFile quest = AddOnFile(103, 1031);
			// The dependency list is replaced on the copy only, so the database's file for 103
			// keeps its own list.
			CAddOnFile needsLib = Copy(quest, quest.DownloadURL);
			needsLib.Dependencies = new List<CAddOnFileDependency> { new CAddOnFileDependency { AddOnId = 101, Type = EDependencyType.RequiredDependency } };
			Client.OnMain(() =>
			{
				instance.InstallAddOn(103, needsLib, false, true);
				// Asked to remove dependencies, it still keeps 101, because the installed 103 now
				// requires it.
				Assert.True(instance.UninstallAddOn(102, true, true, false));
				Assert.True(instance.AddOnIsInstalled(101));
				// Here 101 stays because dependency removal is not asked for, even though nothing
				// needs it any more.
				Assert.True(instance.UninstallAddOn(103, true, false, false));
				Assert.True(instance.AddOnIsInstalled(101));
			});
			Assert.False(Directory.Exists(Path.Combine(instance.AddOnPath.FullName, "damagetally")));
			Assert.True(Directory.Exists(Path.Combine(instance.AddOnPath.FullName, "libstubby")));
		}

		/// <summary>
		/// Queues and picks the task in one dispatcher call, so no other queuing can slip in
		/// between. Last throws if the action queued nothing for this instance.
		/// </summary>
		private static CInstallTask Queue(CGameInstance instance, Action queue)
		{
			return Client.OnMain(() =>
			{
				queue();
				return CInstallManager.Instance.InstallQueue.Last(p => p.GameInstanceId == instance.Id);
			});
		}

		/// <summary>
		/// The clone shares the original's Modules and Dependencies lists and is always marked
		/// available, whatever the original says.
		/// </summary>
		private static CAddOnFile Copy(CAddOnFile file, string url)
		{
			return new CAddOnFile { Id = file.Id, FileName = file.FileName, FileDate = file.FileDate, ReleaseType = file.ReleaseType, FileStatus = file.FileStatus,
				DownloadURL = url, IsAvailable = true, Modules = file.Modules, Dependencies = file.Dependencies };
		}

		/// <summary>
		/// UpdateCache(id, false) fetches the add-on only if it is unknown or expired.
		/// GetAddOnFileById then finds the file, asking the service if the cached add-on lacks it.
		/// </summary>
		internal static CAddOnFile AddOnFile(int addOnId, int fileId)
		{
			CAddOnDatabase.Instance.UpdateCache(addOnId, false);
			return CAddOnDatabase.Instance.GetAddOnFileById(addOnId, fileId);
		}

		internal static bool Idle(CGameInstance instance)
		{
			// Both must hold, since a finished queue can still be followed by a rescan of the
			// folder.
			return CInstallManager.Instance.SafelyGetCountByInstance(instance.Id) == 0 && !instance.IsScanning;
		}

		/// <summary>
		/// The executable's name picks the game; each file id's module folders are copied into the
		/// add-on folder before the instance is created.
		/// </summary>
		internal static CGameInstance NewInstance(string name, string exe = "Wow.exe", params int[] files)
		{
			DirectoryInfo folder = Client.NewFolder(name);
			string addOns = Directory.CreateDirectory(Path.Combine(folder.FullName, "interface", "addons")).FullName;
			File.WriteAllText(Path.Combine(folder.FullName, exe), "");
			foreach (int file in files)
				Client.CopyModules(file, addOns);
			return UpdateCheckTests.NewInstance(folder);
		}
	}
}
