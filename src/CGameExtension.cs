using System;
using System.IO;
using System.Collections.Generic;
using Dratavo.AddOns;
using System.Linq;
using Dratavo.Extensions;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Extension methods on CGame for checking an install folder and finding or deleting its add-on
	/// settings files.
	/// </summary>
	public static class CGameExtension
	{
		/// <summary>
		/// Returns true only when the folder exists and holds the game's executable. An invalid or
		/// empty path throws inside the try and is reported as false, not raised.
		/// </summary>
		public static bool IsValidGamePath(this CGame game, string path)
		{
			try
			{
				DirectoryInfo rootDirInfo = new DirectoryInfo(path);
				if (!rootDirInfo.Exists)
					return false;

				string executableFilename = game.ExecutableFilename;

				FileInfo fileInfo = new FileInfo(Path.Combine(rootDirInfo.FullName, executableFilename));
				if (!fileInfo.Exists)
					return false;

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Deletes every settings file for one module. A file that cannot be deleted is logged and
		/// skipped, so one locked file does not stop the rest.
		/// </summary>
		public static void DeleteSavedVariables(this CGame game, string rootGamePath, string moduleName)
		{
			IEnumerable<FileInfo> files = game.GetModuleSettingsFiles(rootGamePath, moduleName);
			foreach (FileInfo file in files)
			{
				try
				{
					file.Delete();
				}
				catch (Exception ex)
				{
					Logger.Log("CGameExtension - DeleteSavedVariables Exception! Details: {0}", ELogLevel.Error, ex.CompleteDetails());
					continue;
				}
			}
		}

		/// <summary>
		/// Lazily yields settings files from every folder under the starting folder that matches
		/// the folder filter. Unless includeAllFiles is set, files at or above the configured
		/// maximum backup size are left out. A game without a starting folder has none.
		/// </summary>
		public static IEnumerable<FileInfo> GetAllSettingsFiles(this CGame game, string rootPath, bool includeAllFiles)
		{
			if (game.AddOnSettingsStartingFolder == null)
				yield break;
			var settingsDir = new DirectoryInfo(Path.Combine(rootPath, game.AddOnSettingsStartingFolder));
			if (settingsDir.Exists)
			{
				var settingsFolders = settingsDir.GetDirectories(game.AddOnSettingsFolderFilter, SearchOption.AllDirectories);
				foreach (var settingsFolder in settingsFolders)
				{
					var fileList = settingsFolder.GetMatchingFiles(game.AddOnSettingsFileFilter, SearchOption.TopDirectoryOnly);
					foreach (var file in fileList)
					{
						if (!includeAllFiles && file.Length >= Properties.Settings.Default.MaxSettingsBackupFileSizeBytes)
							continue;

						yield return file;
					}
				}
			}
		}

		public static IEnumerable<FileInfo> GetModuleSettingsFiles(this CGame game, string rootPath, string moduleName)
		{
			if (game.AddOnSettingsStartingFolder != null)
			{
				var settingsDir = new DirectoryInfo(Path.Combine(rootPath, game.AddOnSettingsStartingFolder));
				if (settingsDir.Exists)
				{
					//Sometimes that starting folder is to a directory with no subfolders so let's not break it
					DirectoryInfo[] settingsFolders;
					// A wildcard file filter means files are named after the module, so every
					// direct subfolder is searched, or the starting folder itself when it has none.
					// Otherwise only folders named after the module are searched, at any depth.
					if (game.AddOnSettingsFileFilter.Contains("*"))
					{
						settingsFolders = settingsDir.GetDirectories();
						if (settingsFolders.Length == 0)
							settingsFolders = new[] { settingsDir };
					}
					else
						settingsFolders = settingsDir.GetDirectories(moduleName, SearchOption.AllDirectories);

					string finalFileFilter;
					// Each ';'-separated pattern has its '*' replaced by the module name and gains
					// a ".bak" twin. For example "*.lua" with module "Foo" becomes
					// "Foo.lua;Foo.lua.bak".
					if (game.AddOnSettingsFileFilter.Contains("*"))
					{
						var filters = game.AddOnSettingsFileFilter.Split(';').ToList();
						var fileFilters = new List<string>();
						filters.ForEach((p) =>
						{
							var tmp = p.Replace("*", moduleName);
							fileFilters.Add(tmp);
							fileFilters.Add(tmp + ".bak");
						});
						finalFileFilter = string.Join(";", fileFilters.ToArray());
					}
					else
						finalFileFilter = game.AddOnSettingsFileFilter;

					foreach (var settingsFolder in settingsFolders)
					{
						// Deeper folders are searched too, so a file in a nested folder can be
						// yielded once for each listed folder above it.
						var fileList = settingsFolder.GetMatchingFiles(finalFileFilter, SearchOption.AllDirectories);
						foreach (var file in fileList)
							yield return file;
					}
				}
			}
		}
	}
}
