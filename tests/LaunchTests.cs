using System.Diagnostics;
using System.IO;
using Dratavo.FenlaLia.Common;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class LaunchTests
	{
		/// <summary>
		/// LaunchGame runs the game's launcher from the instance's install folder; the patch check reads the
		/// version of the instance's own executable.
		/// </summary>
		[Fact]
		public void LaunchGameStartsTheLauncherInTheInstallFolder()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			DirectoryInfo folder = Client.NewFolder("launch");
			Directory.CreateDirectory(Path.Combine(folder.FullName, "interface", "addons"));
			File.WriteAllText(Path.Combine(folder.FullName, "Wow.exe"), "");
			string launcher = Path.Combine(folder.FullName, "Launcher.exe"), ran = Path.Combine(folder.FullName, "ran");
			File.WriteAllText(launcher, "#!/bin/sh\npwd > ran\n");
			Process.Start("chmod", "+x \"" + launcher + "\"").WaitForExit();
			CGameInstance instance = UpdateCheckTests.NewInstance(folder);

			Client.OnMain(() => instance.LaunchGame());
			Assert.True(Client.WaitFor(() => File.Exists(ran) && File.ReadAllText(ran).Length > 0, 10));
			Assert.Equal(folder.FullName, File.ReadAllText(ran).Trim());
			Client.OnMain(() => instance.CheckForPatch());
		}
	}
}
