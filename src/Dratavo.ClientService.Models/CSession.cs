using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	[DataContract]
	public class CSession
	{
		[DataMember] public int UserID { get; set; }
		[DataMember] public string SessionID { get; set; }
		/// <summary>Premium features are available (subscription or grant).</summary>
		[DataMember] public bool EffectivePremiumStatus { get; set; }
		/// <summary>The user holds a paid subscription.</summary>
		[DataMember] public bool ActualPremiumStatus { get; set; }
		[DataMember] public int SubscriptionToken { get; set; }
	}
}
