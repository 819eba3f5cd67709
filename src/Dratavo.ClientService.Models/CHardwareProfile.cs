/*
 * Turns a dxdiag XML report into flat hardware fields for the data contract. SetFromSystemData
 * locates the system node, the first display device and the first sound device, then reads every
 * field through Text, which yields null for any missing node, and the sizes through Megabytes,
 * which keeps the first run of digits. A parse failure gives false, not an exception.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;

namespace Dratavo.ClientService.Models
{
	/// <summary>The computer's hardware, as reported by dxdiag.</summary>
	[DataContract]
	public class CHardwareProfile
	{
		[DataMember] public string OperatingSystem { get; set; }
		[DataMember] public string Language { get; set; }
		[DataMember] public string SystemManufacturer { get; set; }
		[DataMember] public string SystemModel { get; set; }
		[DataMember] public string Processor { get; set; }
		[DataMember] public int ProcessorCount { get; set; }
		[DataMember] public int MemoryMB { get; set; }
		[DataMember] public string DirectXVersion { get; set; }
		[DataMember] public string VideoCard { get; set; }
		[DataMember] public string VideoCardManufacturer { get; set; }
		[DataMember] public int VideoMemoryMB { get; set; }
		[DataMember] public string VideoDriverVersion { get; set; }
		[DataMember] public string DisplayMode { get; set; }
		[DataMember] public string SoundCard { get; set; }

		/// <summary>
		/// Fills the profile from the XML report of "dxdiag /x" (DxDiag/SystemInformation, the first
		/// DisplayDevices/DisplayDevice and DirectSound/SoundDevices/SoundDevice). Returns false, and
		/// never throws, when the text is not such a report.
		/// </summary>
		public bool SetFromSystemData(string xml)
		{
			try
			{
				// Clearing XmlResolver keeps the loader from fetching external DTDs or entities
				// named in the report.
				var doc = new XmlDocument { XmlResolver = null };
				doc.LoadXml(xml);
				XmlNode sys = doc.SelectSingleNode("/DxDiag/SystemInformation");
				// Without SystemInformation the text is not taken as a report, and every property
				// keeps its earlier value.
				if (sys == null) return false;
				// The video and sound nodes may be null; Text then returns null for each of their
				// fields.
				XmlNode video = doc.SelectSingleNode("/DxDiag/DisplayDevices/DisplayDevice");
				XmlNode sound = doc.SelectSingleNode("/DxDiag/DirectSound/SoundDevices/SoundDevice");

				OperatingSystem = Text(sys, "OperatingSystem");
				Language = Text(sys, "Language");
				SystemManufacturer = Text(sys, "SystemManufacturer");
				SystemModel = Text(sys, "SystemModel");
				Processor = Text(sys, "Processor");
				// e.g. "Intel(R) Core(TM) i7 CPU @ 3.40GHz (8 CPUs), ~3.4GHz"
				Match cpus = Regex.Match(Processor ?? "", @"\((\d+)\s+CPUs?\)");
				// With "(8 CPUs)" in the processor text the count is 8; without such a group it is
				// 0.
				ProcessorCount = cpus.Success ? int.Parse(cpus.Groups[1].Value) : 0;
				MemoryMB = Megabytes(Text(sys, "Memory")); // "16384MB RAM"
				DirectXVersion = Text(sys, "DirectXVersion");
				VideoCard = Text(video, "CardName");
				VideoCardManufacturer = Text(video, "Manufacturer");
				// DedicatedMemory is used when present, else DisplayMemory; "8079 MB" gives 8079,
				// and no digits gives 0.
				VideoMemoryMB = Megabytes(Text(video, "DedicatedMemory") ?? Text(video, "DisplayMemory")); // "8079 MB"
				VideoDriverVersion = Text(video, "DriverVersion");
				DisplayMode = Text(video, "CurrentMode"); // "1920 x 1080 (32 bit) (60Hz)"
				SoundCard = Text(sound, "Description");
				// True when at least one of the two main system fields came back non-empty.
				return !string.IsNullOrEmpty(OperatingSystem) || !string.IsNullOrEmpty(Processor);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// A null parent or a missing child gives null; otherwise the child's text, trimmed.
		/// </summary>
		private static string Text(XmlNode parent, string name)
		{
			XmlNode node = parent == null ? null : parent.SelectSingleNode(name);
			return node == null ? null : node.InnerText.Trim();
		}

		private static int Megabytes(string text)
		{
			Match m = Regex.Match(text ?? "", @"\d+");
			int value;
			// Digits too long for an int fail TryParse and give 0 instead of throwing; "16384MB
			// RAM" gives 16384.
			return m.Success && int.TryParse(m.Value, out value) ? value : 0;
		}
	}
}
