using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	[DataContract]
	public class CRegisterUserResult
	{
		[DataMember] public bool IsSuccessful { get; set; }
		[DataMember] public int UserID { get; set; }
		/// <summary>Why the registration failed; null on success.</summary>
		[DataMember] public string Message { get; set; }
	}
}
