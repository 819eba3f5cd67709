/*
 * Client and operating system version strings, plus an int array of installed add-ons, sent as a
 * data contract.
 */
using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	[DataContract]
	public class CUsageProfile
	{
		[DataMember] public string ClientVersion { get; set; }
		[DataMember] public string OperatingSystemVersion { get; set; }
		[DataMember] public string OperatingSystemPlatform { get; set; }
		[DataMember] public int[] InstalledAddons { get; set; }
	}
}
