/*
 * Data-contract dependency kinds numbered from 1, so 0 matches no member.
 */
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[DataContract]
	public enum EDependencyType
	{
		[EnumMember] RequiredDependency = 1,
		[EnumMember] RequiredDependencyIfNotClassicOnly = 2
	}
}
