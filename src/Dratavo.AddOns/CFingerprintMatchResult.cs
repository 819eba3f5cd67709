using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[DataContract]
	public class CFingerprintMatchResult
	{
		/// <summary>False while the service's fingerprint cache is still being built; the lists are then meaningless.</summary>
		[DataMember] public bool IsCacheBuilt { get; set; }
		[DataMember] public List<CFingerprintMatch> ExactMatches { get; set; }
		[DataMember] public List<CFingerprintMatch> PartialMatches { get; set; }

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			if (ExactMatches == null) ExactMatches = new List<CFingerprintMatch>();
			if (PartialMatches == null) PartialMatches = new List<CFingerprintMatch>();
		}
	}
}
