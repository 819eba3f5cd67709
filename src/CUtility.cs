using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Dratavo.FenlaLia.Common
{
	public static class CUtility
	{
		private static readonly CMainDispatcher _mainDispatcher = new CMainDispatcher();
		// Seeded from the clock (10 ms steps) so numbers of an earlier session are not handed out again.
		private static int _uniqueNumber = (int)((DateTime.UtcNow.Ticks / 100000) & 0x3FFFFFFF);

		/// <summary>
		/// The dispatcher of the main thread; the start pumps it with RunUntil.
		/// </summary>
		public static CMainDispatcher MainDispatcher { get { return _mainDispatcher; } }

		/// <summary>
		/// The per-user data folder, without a trailing separator; created when missing.
		/// </summary>
		public static string DataPath
		{
			get { return CreateFolder(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dratavo"), "FenlaLia")); }
		}

		public static string TempPath { get { return CreateFolder(Path.Combine(DataPath, "Temp")); } }

		public static string PersonalPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } }

		public static int UniqueNumber { get { return Interlocked.Increment(ref _uniqueNumber); } }

		public static string NextGuid { get { return Guid.NewGuid().ToString(); } }

		/// <summary>
		/// The version of the running program.
		/// </summary>
		public static Version ApplicationVersion
		{
			get { return (Assembly.GetEntryAssembly() ?? typeof(CUtility).Assembly).GetName().Version; }
		}

		public static string UserAgent { get { return "FenlaLia/" + ApplicationVersion + " (" + Environment.OSVersion.VersionString + ")"; } }

		public static string GetClientAndOSVersion()
		{
			return "FenlaLia v" + ApplicationVersion + " on " + CSystemInformationUtility.GetOperatingSystemName() + " " + Environment.OSVersion.ServicePack;
		}

		public static string GetDataPathFilename(string fileName)
		{
			return Path.Combine(DataPath, fileName);
		}

		/// <summary>
		/// A path in the temp folder that does not exist yet, ending with the given extension.
		/// </summary>
		public static string GetNextTempfile(string extension)
		{
			string path;
			do { path = Path.Combine(TempPath, UniqueNumber + extension); } while (File.Exists(path));
			return path;
		}

		/// <summary>
		/// The full path with one kind of separator and no trailing separator (except a root); the
		/// input itself when it is not a valid path.
		/// </summary>
		public static string GetNormalizedPath(string path)
		{
			try
			{
				string full = Path.GetFullPath(path).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
				return full.Length > Path.GetPathRoot(full).Length ? full.TrimEnd(Path.DirectorySeparatorChar) : full;
			}
			catch (Exception)
			{
				return path;
			}
		}

		/// <summary>
		/// Deletes the files and folders left in the temp folder.
		/// </summary>
		public static void Cleanup()
		{
			foreach (FileSystemInfo info in new DirectoryInfo(TempPath).GetFileSystemInfos())
			{
				try
				{
					if (info is DirectoryInfo) ((DirectoryInfo)info).Delete(true);
					else info.Delete();
				}
				catch (Exception ex)
				{
					Logger.Log("CUtility - Unable to delete temp item {0}: {1}", ELogLevel.Error, info.FullName, ex.Message);
				}
			}
		}

		/// <summary>
		/// Adds this program to the Windows Firewall's authorized applications. Returns false (and logs)
		/// when that fails, also where there is no Windows Firewall.
		/// </summary>
		public static bool AddFirewallException()
		{
			try
			{
				Type managerType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
				Type applicationType = Type.GetTypeFromProgID("HNetCfg.FwAuthorizedApplication");
				if (managerType == null || applicationType == null)
					throw new FirewallHelperException("The Windows Firewall is not available.");

				object application = Activator.CreateInstance(applicationType);
				ComSet(application, "Name", "FenlaLia");
				ComSet(application, "ProcessImageFileName", (Assembly.GetEntryAssembly() ?? typeof(CUtility).Assembly).Location);
				ComSet(application, "Enabled", true);

				object profile = ComGet(ComGet(Activator.CreateInstance(managerType), "LocalPolicy"), "CurrentProfile");
				object applications = ComGet(profile, "AuthorizedApplications");
				applications.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, applications, new object[] { application });
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log("CUtility - Unable to add the firewall exception: {0}", ELogLevel.Error, ex.Message);
				return false;
			}
		}

		private static object ComGet(object target, string name)
		{
			return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
		}

		private static void ComSet(object target, string name, object value)
		{
			target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new object[] { value });
		}

		private static string CreateFolder(string path)
		{
			Directory.CreateDirectory(path);
			return path;
		}
	}
}
