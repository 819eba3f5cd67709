/*
 * A data contract pairing an Id with a list of CAddOnFile entries as LatestFiles.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[DataContract]
	public class CRepositoryMatch
	{
		[DataMember] public int Id { get; set; }
		[DataMember] public List<CAddOnFile> LatestFiles { get; set; }
	}
}
