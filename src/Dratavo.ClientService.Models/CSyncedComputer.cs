/*
 * One computer in a sync group's Computers list: id, name and instance GUID string.
 */
using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	[DataContract]
	public class CSyncedComputer
	{
		[DataMember] public int ComputerID { get; set; }
		[DataMember] public string ComputerName { get; set; }
		[DataMember] public string InstanceGuid { get; set; }
	}
}
