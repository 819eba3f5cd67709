using System.Collections.Specialized;
using System.IO;
using Dratavo.ClientService.Models;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Common.Properties;
using Dratavo.FenlaLia.Enumerations;
using Microsoft.Win32;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class SignInTests
	{
		/// <summary>
		/// Logout, even from a background thread, disconnects and stops the client's parts; a wrong password fails
		/// with the stand-in's status and saves nothing; right credentials give the session and set the client going:
		/// ONLINE, install manager started, the instance that detection found while signed out initialized.
		/// </summary>
		[Fact]
		public void SignInGoesOnlineWrongPasswordFailsAndLogoutStopsTheInstallManager()
		{
			CServiceProxy proxy = CServiceProxy.Instance;
			DirectoryInfo folder = GameDetectionTests.MakeGame(Client.NewFolder("rom"), "Client.exe");
			try
			{
				Assert.True(Client.SignIn().IsSuccessful);
				Assert.StartsWith("https://", CLinkUtility.GetPremiumSignupUrl());

				// A disconnect fires on a background thread; the install queue the UI binds to still changes on the main one.
				bool queueChangedOffMain = false;
				NotifyCollectionChangedEventHandler onChanged = (s, e) => queueChangedOffMain |= !CUtility.MainDispatcher.CheckAccess();
				CInstallManager.Instance.InstallQueue.CollectionChanged += onChanged;
				proxy.Logout();
				CInstallManager.Instance.InstallQueue.CollectionChanged -= onChanged;
				Assert.False(queueChangedOffMain);
				Assert.False(proxy.IsConnected);
				Assert.False(CInstallManager.Instance.Started);
				Assert.False(CStartupManager._isAlive);
				Assert.Equal(EClientState.LOCAL, CCoreManager.State);

				Registry.SetValue(@"HKEY_CURRENT_USER\" + GameDetectionTests.RomKey, "RootDir", folder.FullName);
				CGameManager.Instance.DetectGames(false);
				CGameInstance instance = GameDetectionTests.Find(folder);
				Assert.False(instance.IsInitialized);

				StringWriter output = new StringWriter();
				CLoginResult wrong = Client.OnMain(() =>
				{
					Settings.Default.Username = "";
					return Program.SignIn(new StringReader(Client.PremiumUser + "\nwrong\n"), output);
				});
				Assert.False(wrong.IsSuccessful);
				Assert.Equal(EAuthenticationStatus.InvalidCredentials, wrong.Status);
				Assert.Contains("Sign-in failed: InvalidCredentials", output.ToString());
				Assert.Equal("", Settings.Default.Username);
				Assert.False(proxy.IsConnected || CInstallManager.Instance.Started || instance.IsInitialized);

				Assert.True(Client.SignIn(Client.FreeUser, Client.FreePassword).IsSuccessful);
				Assert.Equal(1002, proxy.UserID);
				Assert.False(proxy.IsPremium);
				Assert.True(proxy.IsConnected && CInstallManager.Instance.Started && instance.IsInitialized);
				Assert.Equal(EClientState.ONLINE, CCoreManager.State);
				Assert.Equal(Client.FreeUser, Settings.Default.Username);
			}
			finally
			{
				Registry.CurrentUser.OpenSubKey(GameDetectionTests.RomKey, true)?.DeleteValue("RootDir", false);
				Assert.True(Client.SignIn().IsSuccessful);
			}
			Assert.Equal(1001, proxy.UserID);
			Assert.True(proxy.IsPremium);
		}
	}
}
