using System;
using System.IO;
using System.Linq;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Enumerations;
using Microsoft.Win32;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class GameDetectionTests
	{
		public const string RomKey = @"Software\Frogster Interactive Pictures\Runes of Magic";

		/// <summary>
		/// The folder named by a game's registry hint and the one at its file-path hint become instances named after
		/// the game, the second "&lt;Name&gt; 2"-style, each with its .fenlalia GUID file; when the first is moved and
		/// found again it keeps its instance through the GUID, which adding the moved folder answers.
		/// </summary>
		[Fact]
		public void HintedFoldersBecomeInstancesAndAMovedOneKeepsItsInstance()
		{
			Client.SignIn();
			DirectoryInfo byRegistry = MakeGame(Client.NewFolder("rom"), "Client.exe");
			DirectoryInfo byPath = new DirectoryInfo(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "games", "runes of magic"));
			int known = CGameInstanceDatabase.Instance.GamesInstances.Count(p => p.GameTypeId == 2);
			try
			{
				MakeGame(byPath, "Client.exe");
				Registry.SetValue(@"HKEY_CURRENT_USER\" + RomKey, "RootDir", byRegistry.FullName);
				CGameManager.Instance.DetectGames(false);

				CGameInstance first = Find(byRegistry), second = Find(byPath);
				Assert.Equal(known == 0 ? "Runes of Magic" : "Runes of Magic " + (known + 1), first.Name);
				Assert.Equal("Runes of Magic " + (known + 2), second.Name);
				Assert.Equal(first.Guid, File.ReadAllText(Path.Combine(byRegistry.FullName, ".fenlalia")));
				Assert.Equal(second.Guid, File.ReadAllText(Path.Combine(byPath.FullName, ".fenlalia")));
				Assert.NotEqual(first.Guid, second.Guid);

				string moved = byRegistry.FullName + "-moved";
				byRegistry.MoveTo(moved);
				CGameInstanceDatabase.Instance.InitializeInstances();
				Assert.False(first.IsValid);
				CAddGameInstanceResult added = Client.OnMain(() => CGameManager.Instance.AddGameFromFilePath(moved));
				Assert.Equal(EAddGameInstanceStatus.Success, added.Status);
				Assert.Same(first, added.Instance);
				Assert.Same(first, Find(new DirectoryInfo(moved)));
				Assert.True(first.IsValid);
				Assert.Single(CGameInstanceDatabase.Instance.GamesInstances, p => p.InstallPath == moved);
			}
			finally
			{
				Registry.CurrentUser.OpenSubKey(RomKey, true)?.DeleteValue("RootDir", false);
				CGameInstance second = CGameInstanceDatabase.Instance.GamesInstances.FirstOrDefault(p => p.InstallPath == byPath.FullName);
				if (second != null)
					Client.OnMain(() => CGameInstanceDatabase.Instance.RemoveGameInstance(second.Id));
				byPath.Delete(true);
			}
		}

		/// <summary>
		/// AddGameFromFilePath answers Success with an initialized instance holding the GUID file, Duplicate for a
		/// known path, Missing for no folder and Incompatible for a folder without a game's executable.
		/// </summary>
		[Fact]
		public void AddGameFromFilePathAnswersSuccessDuplicateMissingIncompatible()
		{
			Client.SignIn();
			DirectoryInfo folder = MakeGame(Client.NewFolder("wow"), "Wow.exe");
			CAddGameInstanceResult added = Add(folder.FullName);
			Assert.Equal(EAddGameInstanceStatus.Success, added.Status);
			Assert.Same(added.Instance, Find(folder));
			Assert.True(added.Instance.IsInitialized && added.Instance.IsValid);
			Assert.Equal(1, added.Instance.GameTypeId);
			Assert.Equal(added.Instance.Guid, File.ReadAllText(Path.Combine(folder.FullName, ".fenlalia")));

			Assert.Equal(EAddGameInstanceStatus.Duplicate, Add(folder.FullName + "/").Status);
			Assert.Equal(EAddGameInstanceStatus.Missing, Add(folder.FullName + "-none").Status);
			CAddGameInstanceResult none = Add(Client.NewFolder("nogame").FullName);
			Assert.Equal(EAddGameInstanceStatus.Incompatible, none.Status);
			Assert.Null(none.Instance);
		}

		private static CAddGameInstanceResult Add(string path)
		{
			return Client.OnMain(() => CGameManager.Instance.AddGameFromFilePath(path));
		}

		/// <summary>
		/// Makes the folder a game install: the executable and an empty add-on folder.
		/// </summary>
		public static DirectoryInfo MakeGame(DirectoryInfo folder, string executable)
		{
			Directory.CreateDirectory(Path.Combine(folder.FullName, "interface", "addons"));
			File.WriteAllText(Path.Combine(folder.FullName, executable), "");
			return folder;
		}

		public static CGameInstance Find(DirectoryInfo folder)
		{
			return CGameInstanceDatabase.Instance.GamesInstances.SingleOrDefault(p => p.InstallPath == folder.FullName);
		}
	}
}
