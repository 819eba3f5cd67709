using System.IO;
using Dratavo.AddOns;

namespace Dratavo.FenlaLia.Common
{
	public static class CAddOnModuleExtension
	{
		public static bool ExistsOnDisk(this CAddOnModule module, string addOnPath)
		{
			return Directory.Exists(Path.Combine(addOnPath, module.Foldername));
		}

		public static bool IsWorkingCopy(this CAddOnModule module, string addOnPath)
		{
			return new DirectoryInfo(Path.Combine(addOnPath, module.Foldername)).ContainsRepoFolder();
		}

		/// <summary>
		/// Deletes the module folder, if there is one. Unless quickDelete, read-only files (as in
		/// working copies) are made writable first.
		/// </summary>
		public static void Delete(this CAddOnModule module, string addOnPath, bool quickDelete)
		{
			DirectoryInfo folder = new DirectoryInfo(Path.Combine(addOnPath, module.Foldername));
			if (!folder.Exists) return;
			if (!quickDelete)
			{
				foreach (FileInfo file in folder.GetFiles("*", SearchOption.AllDirectories))
				{ file.Attributes = FileAttributes.Normal; }
			}
			folder.Delete(true);
		}

		public static void DeleteSavedVariables(this CAddOnModule module, CGame game, string rootGamePath)
		{
			game.DeleteSavedVariables(rootGamePath, module.Foldername);
		}
	}
}
