using System;
using System.IO;
using Dratavo.FenlaLia.Common;
using Microsoft.Win32;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class DesktopIntegrationTests
	{
		/// <summary>
		/// The dratavo: protocol is registered under the user's classes (Mono's registry in the run's HOME), opening
		/// links with the running executable; a second run rewrites a changed command.
		/// </summary>
		[Fact]
		public void ProtocolKeysOpenLinksWithTheClient()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			// Windows' HKCU always holds Software\Classes; a fresh Mono registry does not.
			Registry.CurrentUser.CreateSubKey(@"Software\Classes").Close();
			try
			{
				Assert.Equal(FileAssociationResult.Successful, CFileRegistrationUtility.RecreateProtocolRegistryKeys());
				string executable = CFileRegistrationUtility.ExecutablePath, command = "\"" + executable + "\" \"%1\"";
				Assert.True(File.Exists(executable));
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\dratavo"))
				{
					Assert.Equal("URL:FenlaLia Handler", key.GetValue(""));
					Assert.Equal("", key.GetValue("URL Protocol"));
					Assert.Equal(executable, key.OpenSubKey("DefaultIcon").GetValue(""));
					Assert.Equal(command, key.OpenSubKey(@"shell\open\command").GetValue(""));
				}

				Registry.CurrentUser.CreateSubKey(@"Software\Classes\dratavo\shell\open\command").SetValue("", "stale.exe %1");
				Assert.Equal(FileAssociationResult.Successful, CFileRegistrationUtility.RecreateProtocolRegistryKeys());
				Assert.Equal(command, Registry.CurrentUser.OpenSubKey(@"Software\Classes\dratavo\shell\open\command").GetValue(""));
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\dratavo", false);
			}
		}

		/// <summary>
		/// The startup file is created when enabled (the legacy one removed either way), kept when enabled again and
		/// removed when disabled; resetting the app store removes the ClickOnce store folder.
		/// </summary>
		[Fact]
		public void StartupFileFollowsTheSettingAndAppStoreResets()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
			string file = Path.Combine(startup, CDeploymentUtility.StartupFilename), legacy = Path.Combine(startup, CDeploymentUtility.LegacyStartupFilename);
			try
			{
				File.WriteAllText(legacy, "");
				CDeploymentUtility.AddShortcutToStartupGroup(true, "Dratavo", "FenlaLia");
				Assert.True(File.Exists(file));
				Assert.False(File.Exists(legacy));
				CDeploymentUtility.AddShortcutToStartupGroup(true, "Dratavo", "FenlaLia");
				Assert.True(File.Exists(file));
				CDeploymentUtility.AddShortcutToStartupGroup(false, "Dratavo", "FenlaLia");
				Assert.False(File.Exists(file));
			}
			finally
			{
				File.Delete(file);
				File.Delete(legacy);
			}

			string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
			Directory.CreateDirectory(Path.Combine(store, "data"));
			File.WriteAllText(Path.Combine(store, "data", "manifest"), "x");
			Assert.True(CDeploymentUtility.SafelyResetAppStore());
			Assert.False(Directory.Exists(store));
			Assert.True(CDeploymentUtility.SafelyResetAppStore());
		}
	}
}
