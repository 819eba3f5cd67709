using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using Dratavo.AddOns;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Common.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dratavo.FenlaLia.Tests
{
	/// <summary>
	/// Joins the client as FenlaLia.exe does: a main thread pumping CUtility.MainDispatcher, the startup tasks
	/// and the sign-in, against the stand-ins that tests/run starts (its environment points the client at them).
	/// </summary>
	public static class Client
	{
		public const string PremiumUser = "PremiumPal", PremiumPassword = "Premium!123";
		public const string FreeUser = "FreeRider", FreePassword = "Free#4567";

		private static readonly Lazy<string> _startup = new Lazy<string>(() =>
		{
			StringWriter output = new StringWriter();
			bool passed = OnMain(() => Program.Start(output));
			Assert.True(passed, output.ToString());
			return output.ToString();
		});

		static Client()
		{
			Thread main = new Thread(() => CUtility.MainDispatcher.RunUntil(() => false)) { IsBackground = true, Name = "Main" };
			main.Start();
			while (CUtility.MainDispatcher.CheckAccess())
				Thread.Sleep(10);

			// The stand-in answers every user unpaid; only this call of the tests makes the premium user premium.
			using (WebClient web = CHttpUtility.GetWebClient())
				web.UploadString("http://clientservice.example/test/premium", PremiumUser);
		}

		/// <summary>
		/// The startup tasks' output; runs them on the first call.
		/// </summary>
		public static string Startup { get { return _startup.Value; } }

		public static T OnMain<T>(Func<T> work)
		{
			return (T)CUtility.MainDispatcher.Invoke(DispatcherPriority.Normal, work);
		}

		public static void OnMain(Action work)
		{
			CUtility.MainDispatcher.Invoke(DispatcherPriority.Normal, work);
		}

		/// <summary>
		/// Starts the client if needed and signs in as the given user, the way the start asks for credentials.
		/// </summary>
		public static CLoginResult SignIn(string user = PremiumUser, string password = PremiumPassword)
		{
			string startup = Startup;
			return OnMain(() =>
			{
				if (CServiceProxy.Instance.IsConnected && CServiceProxy.Instance.Username == user)
					return new CLoginResult { IsSuccessful = true, Status = EAuthenticationStatus.Successful };
				Settings.Default.Username = "";
				Settings.Default.EncryptedPassword = "";
				return Program.SignIn(new StringReader(user + "\n" + password + "\n"), TextWriter.Null);
			});
		}

		/// <summary>
		/// Waits, with the main thread pumping, until the condition holds or the time runs out.
		/// </summary>
		public static bool WaitFor(Func<bool> condition, int seconds = 60)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(seconds);
			while (DateTime.UtcNow < end)
			{
				if (OnMain(condition))
					return true;
				Thread.Sleep(100);
			}
			return false;
		}

		/// <summary>
		/// A game as the stand-in's Games feed delivered it at startup.
		/// </summary>
		public static CGame FeedGame(int id)
		{
			Assert.Contains("Startup passed", Startup);
			return CGameDatabase.Instance.Games.First(p => p.ID == id);
		}

		/// <summary>
		/// Copies the module folders of a stand-in add-on file (stubs/data/files/&lt;fileId&gt;) into an add-on folder.
		/// </summary>
		public static void CopyModules(int fileId, string addOns)
		{
			DirectoryInfo from = new DirectoryInfo(Path.Combine(Environment.GetEnvironmentVariable("FENLALIA_STUBS_DATA"), "files", fileId.ToString()));
			foreach (FileInfo file in from.GetFiles("*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(addOns, file.FullName.Substring(from.FullName.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				file.CopyTo(target);
			}
		}

		/// <summary>
		/// A new lower-case folder under the run's HOME (the client lower-cases the paths it is handed).
		/// </summary>
		public static DirectoryInfo NewFolder(string name)
		{
			return Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME"), name.ToLowerInvariant() + "-" + CUtility.UniqueNumber));
		}
	}
}
