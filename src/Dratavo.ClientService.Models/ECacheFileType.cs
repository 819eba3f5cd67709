/*
 * Data-contract cache file kinds, Game or Category, numbered from 1.
 */
using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	[DataContract]
	public enum ECacheFileType
	{
		[EnumMember] Game = 1,
		[EnumMember] Category = 2
	}
}
