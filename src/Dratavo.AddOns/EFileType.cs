/*
 * Data-contract file types numbered 1 to 3: Release, Beta, Alpha.
 */
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[DataContract]
	public enum EFileType
	{
		[EnumMember] Release = 1,
		[EnumMember] Beta = 2,
		[EnumMember] Alpha = 3
	}
}
