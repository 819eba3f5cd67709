using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dratavo.FenlaLia.Common;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class ProfileTests
	{
		/// <summary>
		/// Going online with CollectHardwareProfile set (its default) runs the dxdiag stand-in once, and the
		/// profile parsed from its report reaches the service.
		/// </summary>
		[Fact]
		public void HardwareProfileFromDxDiagReachesTheService()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			Assert.True(Client.WaitFor(() => StubLog("hardware profile of ").Length > 0, 90));
			XElement profile = Profile(StubLog("hardware profile of ").Last());
			Assert.True(int.Parse(Field(profile, "ProcessorCount")) > 0);
			Assert.True(int.Parse(Field(profile, "MemoryMB")) > 0);
			Assert.Contains(Environment.OSVersion.Version.Major + ".", Field(profile, "OperatingSystem"));
		}

		/// <summary>
		/// After an update check the usage profile, with the distinct add-on ids of all enabled instances, the
		/// client version and the operating system, reaches the service.
		/// </summary>
		[Fact]
		public void UsageProfileFollowsTheUpdateCheck()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance a = SyncTests.Install("usage-a", null, 1011, 1020), b = null;
			try
			{
				b = SyncTests.Install("usage-b", null, 1011, 1031);
				int before = StubLog("usage profile of " + Client.PremiumUser).Length;
				Client.OnMain(() => CGameInstanceDatabase.Instance.CheckForUpdates());
				Assert.True(Client.WaitFor(() => StubLog("usage profile of " + Client.PremiumUser).Length > before));
				XElement profile = Profile(StubLog("usage profile of " + Client.PremiumUser).Last());
				int[] ids = profile.Elements().First(e => e.Name.LocalName == "InstalledAddons").Elements().Select(e => int.Parse(e.Value)).ToArray();
				Assert.Equal(1, ids.Count(id => id == 101));
				Assert.Contains(102, ids);
				Assert.Contains(103, ids);
				Assert.Equal(CUtility.ApplicationVersion.ToString(), Field(profile, "ClientVersion"));
				Assert.Equal(CSystemInformationUtility.GetOperatingSystemName(), Field(profile, "OperatingSystemVersion"));
			}
			finally
			{
				SyncTests.Remove(a);
				SyncTests.Remove(b);
			}
		}

		/// <summary>
		/// The stand-in's log lines ($FENLALIA_RUN/stubs.log) that contain the text.
		/// </summary>
		internal static string[] StubLog(string text)
		{
			using (FileStream stream = new FileStream(Path.Combine(Environment.GetEnvironmentVariable("FENLALIA_RUN"), "stubs.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new StreamReader(stream).ReadToEnd().Split('\n').Where(l => l.Contains(text)).ToArray();
		}

		private static XElement Profile(string line)
		{
			return XElement.Parse(Regex.Match(line, @"<C\w+Profile .*").Value);
		}

		private static string Field(XElement profile, string name)
		{
			return profile.Elements().First(e => e.Name.LocalName == name).Value;
		}
	}
}
