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
