using System;
using System.IO;
using System.Linq;
using System.Threading;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Common.Properties;
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia
{
	/// <summary>
	/// The start of the client: creates the library's classes and sets them going the way the client's
	/// window does, on a main thread that pumps CUtility.MainDispatcher whenever it waits.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (!Start(Console.Out))
				return 1;

			CLoginResult login = SignIn(Console.In, Console.Out);
			if (login.IsSuccessful)
			{
				RunCommand(args);
				PrintInstances(Console.Out);
			}

			Stop();
			return login.IsSuccessful ? 0 : 1;
		}

		/// <summary>
		/// Runs the startup tasks, prints each with its status and tells whether startup passed.
		/// </summary>
		public static bool Start(TextWriter output)
		{
			bool started = false;
			CStartupManager.Started += (s, e) => started = true;
			CStartupManager.Initialize();
			CStartupManager.Start();
			CUtility.MainDispatcher.RunUntil(() => Volatile.Read(ref started));

			foreach (CStartupTask task in CStartupManager.Tasks)
				output.WriteLine("{0,-22}{1}", task.Task, task.StatusText);

			output.WriteLine(CStartupManager.Passed ? "Startup passed" : "Startup failed");
			return CStartupManager.Passed;
		}

		/// <summary>
		/// Signs in with the saved user name and password; where none is saved, asks for them and saves them
		/// once the sign-in succeeds.
		/// </summary>
		public static CLoginResult SignIn(TextReader input, TextWriter output)
		{
			CServiceProxy proxy = CServiceProxy.Instance;
			proxy.Username = Settings.Default.Username;
			proxy.EncryptedPassword = Settings.Default.EncryptedPassword;
			bool asked = string.IsNullOrEmpty(proxy.Username);
			if (asked)
			{
				output.Write("User name: ");
				proxy.Username = input.ReadLine();
				output.Write("Password: ");
				proxy.PlainTextPassword = input.ReadLine();
			}

			CLoginResult result = proxy.LoginUser();
			if (result.IsSuccessful)
			{
				output.WriteLine("Signed in as {0} (user {1}{2})", proxy.Username, proxy.UserID, proxy.IsPremium ? ", premium" : "");
				if (asked)
				{
					Settings.Default.Username = proxy.Username;
					Settings.Default.EncryptedPassword = proxy.EncryptedPassword;
					Settings.Default.Save();
				}
			}
			else
				output.WriteLine("Sign-in failed: {0}", result.Status);

			return result;
		}

		/// <summary>
		/// Hands the command line to the command processor, then waits until the update check it starts has
		/// completed and the install queue has stayed idle for a few seconds.
		/// </summary>
		public static void RunCommand(string[] args)
		{
			bool updateCheck = args.Length == 1 && args[0].Trim().ToLowerInvariant() == "/addonupdatecheck";
			bool checkCompleted = false;
			CGameInstanceDatabase.Instance.UpdateCheckCompleted += (s, e) => checkCompleted = true;

			CCommandProcessor.ProcessCommand(args.Length == 0 ? null : args);

			DateTime idleSince = DateTime.UtcNow;
			CUtility.MainDispatcher.RunUntil(() =>
			{
				if (!IsIdle() || (updateCheck && !Volatile.Read(ref checkCompleted)))
					idleSince = DateTime.UtcNow;
				return DateTime.UtcNow - idleSince > TimeSpan.FromSeconds(3);
			});
		}

		private static bool IsIdle()
		{
			return !CInstallManager.Instance.InstallQueue.Any(p => p.State != EInstallState.Finished && p.State != EInstallState.Failed) &&
				!CGameInstanceDatabase.Instance.GamesInstances.Any(p => p.IsScanning);
		}

		/// <summary>
		/// Prints each enabled game instance and its installed add-ons: the window's list.
		/// </summary>
		public static void PrintInstances(TextWriter output)
		{
			foreach (CGameInstance instance in CGameInstanceDatabase.Instance.EnabledGamesInstances)
			{
				output.WriteLine("{0} [{1}]: {2}", instance.Name, instance.InstallPath, instance.StatusText);
				foreach (CInstalledAddOn addOn in instance.InstalledAddOns)
					output.WriteLine("  {0,-28}{1,-28}{2}", addOn.Name, addOn.InstalledFileName, addOn.StatusText);
			}
		}

		public static void Stop()
		{
			CCoreManager.SaveToDisk(true);
			CCoreManager.Shutdown(true);
		}
	}
}
