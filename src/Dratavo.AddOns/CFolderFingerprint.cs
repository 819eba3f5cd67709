/*
 * Data contract pairing a folder name with its list of fingerprint values.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[DataContract]
	public class CFolderFingerprint
	{
		[DataMember] public string Foldername { get; set; }
		[DataMember] public List<long> Fingerprints { get; set; }
	}
}
