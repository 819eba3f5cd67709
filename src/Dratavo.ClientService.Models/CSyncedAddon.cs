/*
 * An add-on id paired with a file id inside a sync group.
 */
using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	[DataContract]
	public class CSyncedAddon
	{
		[DataMember] public int AddonID { get; set; }
		[DataMember] public int FileID { get; set; }
	}
}
