using System;
using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	/// <summary>A message from the service; GetNotifications(id) returns those newer than id.</summary>
	[Serializable]
	[DataContract]
	public class CNotification
	{
		[DataMember] public int ID { get; set; }
		[DataMember] public string Title { get; set; }
		[DataMember] public string Message { get; set; }
		[DataMember] public DateTime DatePosted { get; set; }
	}
}
