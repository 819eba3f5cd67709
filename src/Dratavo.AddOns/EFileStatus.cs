/*
 * Data-contract file states; Normal is 0, the value of an unset field.
 */
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[DataContract]
	public enum EFileStatus
	{
		[EnumMember] Normal = 0,
		[EnumMember] Deleted = 1,
		[EnumMember] MissingRequiredDependency = 2
	}
}
