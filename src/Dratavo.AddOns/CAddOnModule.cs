using System;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	/// <summary>One top-level add-on folder of a file. Disk operations are in CAddOnModuleExtension.</summary>
	[Serializable]
	[DataContract]
	public class CAddOnModule
	{
		[DataMember] public string Foldername { get; set; }
		[DataMember] public long Fingerprint { get; set; }
	}
}
