/*
 * Outcome codes carried by the CServiceResponse types; Success is 0, the value of an unset status.
 */
using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	[DataContract]
	public enum EServiceResponseStatus
	{
		[EnumMember] Success = 0,
		[EnumMember] Fail = 1,
		[EnumMember] Exception = 2,
		[EnumMember] NotFound = 3,
		[EnumMember] NameConflict = 4
	}
}
