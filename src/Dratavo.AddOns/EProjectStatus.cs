/*
 * Data-contract project states; Normal is 0, the value of an unset field.
 */
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[DataContract]
	public enum EProjectStatus
	{
		[EnumMember] Normal = 0,
		[EnumMember] OffSite = 1
	}
}
