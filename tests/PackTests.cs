using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Dratavo.AddOns;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Enumerations;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class PackTests
	{
		/// <summary>
		/// A saved pack reads, the way the command processor reads a .ccip, as the add-ons with their latest file
		/// (or 0 when the pack asks for the latest); more than 100 add-ons or an existing file are refused.
		/// </summary>
		[Fact]
		public void SavedPackIsAPackageTheCommandProcessorReads()
		{
			string name = "pack-" + CUtility.UniqueNumber;
			List<CBrowseableAddOn> addOns = Enumerable.Range(1, 100).Select(i => new CBrowseableAddOn { Id = i, LatestFile = new CAddOnFile { Id = 1000 + i } }).ToList();
			try
			{
				Assert.Equal(ESavePackResult.Success, CPackManager.SavePack(name, false, addOns));
				Assert.Equal(addOns.Select(p => p.Id + ":" + (1000 + p.Id)), Read(name));
				Assert.Equal(ESavePackResult.FileAlreadyExists, CPackManager.SavePack(name, true, addOns.Take(1).ToList()));
				Assert.Equal(100, Read(name).Count);

				Assert.Equal(ESavePackResult.Success, CPackManager.SavePack(name + "-latest", true, addOns.Take(2).ToList()));
				Assert.Equal(new[] { "1:0", "2:0" }, Read(name + "-latest"));

				addOns.Add(new CBrowseableAddOn { Id = 101, LatestFile = new CAddOnFile { Id = 1101 } });
				Assert.Equal(ESavePackResult.ExceedsMaximumAddOns, CPackManager.SavePack(name + "-big", false, addOns));
				Assert.False(File.Exists(PackPath(name + "-big")));
			}
			finally
			{
				File.Delete(PackPath(name));
				File.Delete(PackPath(name + "-latest"));
			}
		}

		/// <summary>
		/// A dratavo:// link, a pack SavePack wrote and a file:// path each install their add-ons (with required
		/// dependencies) through the command the start hands to the command processor.
		/// </summary>
		[Fact]
		public void PacksInstallFromLinkSavedFileAndFileUrl()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance instance = InstallTests.NewInstance("packs");
			string name = "pack-" + CUtility.UniqueNumber;
			WithOnlyEnabled(new[] { instance }, () =>
			{
				Client.OnMain(() => Program.RunCommand(new[] { "dratavo://clientupdate.example/packs/starter.ccip" }));
				Assert.Equal(new[] { "101:1011", "102:1021", "103:1031" }, Installed(instance));

				Assert.Equal(ESavePackResult.Success, CPackManager.SavePack(name, true, new List<CBrowseableAddOn> { new CBrowseableAddOn { Id = 104 } }));
				Client.OnMain(() => Program.RunCommand(new[] { PackPath(name) }));
				Assert.Contains("104:1041", Installed(instance));

				File.WriteAllText(PackPath(name + "-url"), "<package><project id='105' file='1051' /></package>");
				Client.OnMain(() => Program.RunCommand(new[] { "file://" + PackPath(name + "-url") }));
				Assert.Contains("105:1051", Installed(instance));
			});
			File.Delete(PackPath(name));
			File.Delete(PackPath(name + "-url"));
			Assert.True(Directory.Exists(Path.Combine(instance.AddOnPath.FullName, "unitframed_raid")));
		}

		/// <summary>
		/// A pack goes to every enabled instance of each add-on's game that takes file commands, with the latest
		/// file each instance's release and alternate preferences accept.
		/// </summary>
		[Fact]
		public void PackGoesToEnabledInstancesOfItsGameThatTakeFileCommands()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance beta = InstallTests.NewInstance("pack-beta"), release = InstallTests.NewInstance("pack-release");
			CGameInstance refusing = InstallTests.NewInstance("pack-refusing"), disabled = InstallTests.NewInstance("pack-disabled");
			CGameInstance rom = InstallTests.NewInstance("pack-rom", "Client.exe");
			string name = "pack-" + CUtility.UniqueNumber;
			File.WriteAllText(PackPath(name), "<package><project id='103' /><project id='104' file='0' /><project id='201' /></package>");
			Client.OnMain(() =>
			{
				beta.PreferenceReleaseType = EFileType.Beta;
				beta.PreferenceAlternateFile = true;
				refusing.PreferenceProcessFileCommands = false;
			});
			WithOnlyEnabled(new[] { beta, release, refusing, rom }, () => Client.OnMain(() => Program.RunCommand(new[] { PackPath(name) })));
			File.Delete(PackPath(name));
			Assert.Equal(new[] { "103:1032", "104:1042" }, Installed(beta));
			Assert.Equal(new[] { "103:1031", "104:1041" }, Installed(release));
			Assert.Empty(Installed(refusing));
			Assert.Empty(Installed(disabled));
			Assert.Equal(new[] { "201:2011" }, Installed(rom));
		}

		/// <summary>
		/// Runs the work with only the given instances enabled, as a user who disabled the others.
		/// </summary>
		private static void WithOnlyEnabled(CGameInstance[] instances, System.Action work)
		{
			List<CGameInstance> others = Client.OnMain(() => CGameInstanceDatabase.Instance.GamesInstances.Where(p => p.IsEnabled && !instances.Contains(p)).ToList());
			Client.OnMain(() => others.ForEach(p => p.IsEnabled = false));
			try
			{
				work();
			}
			finally
			{
				Client.OnMain(() => others.ForEach(p => p.IsEnabled = true));
			}
		}

		private static List<string> Installed(CGameInstance instance)
		{
			return Client.OnMain(() => instance.InstalledAddOns.Select(p => p.Id + ":" + p.InstalledFile.Id).OrderBy(p => p).ToList());
		}

		private static string PackPath(string name)
		{
			return Path.Combine(CUtility.PersonalPath, name + ".ccip");
		}

		private static List<string> Read(string name)
		{
			XmlDocument packageFile = new XmlDocument();
			packageFile.XmlResolver = null;
			packageFile.InnerXml = File.ReadAllText(PackPath(name));
			return packageFile.SelectSingleNode("package").SelectNodes("project").Cast<XmlNode>()
				.Select(p => int.Parse(p.Attributes["id"].Value) + ":" + int.Parse(p.Attributes["file"].Value)).ToList();
		}
	}
}
