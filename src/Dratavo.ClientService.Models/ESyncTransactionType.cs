/*
 * Data-contract kinds of CSyncTransaction, numbered from 1, so 0 matches none.
 */
using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	[DataContract]
	public enum ESyncTransactionType
	{
		[EnumMember] Installation = 1,
		[EnumMember] Update = 2,
		[EnumMember] Uninstallation = 3
	}
}
