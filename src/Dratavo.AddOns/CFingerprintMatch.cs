/*
 * Entry of CFingerprintMatchResult's lists; it sets no deserialization defaults, so LatestFiles
 * can be null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[DataContract]
	public class CFingerprintMatch
	{
		[DataMember] public int Id { get; set; }
		[DataMember] public CAddOnFile File { get; set; }
		[DataMember] public List<CAddOnFile> LatestFiles { get; set; }
	}
}
