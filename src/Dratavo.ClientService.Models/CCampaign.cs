using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	/// <summary>A promotion whose theme (from the theme pack) replaces the user's theme while it runs.</summary>
	[DataContract]
	public class CCampaign
	{
		[DataMember] public string ThemeToken { get; set; }
	}
}
