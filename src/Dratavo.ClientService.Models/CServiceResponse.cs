/*
 * A status with an optional message from a service call; the one-argument constructor leaves
 * Message null.
 */
using System.Runtime.Serialization;

namespace Dratavo.ClientService.Models
{
	[DataContract]
	public class CServiceResponse
	{
		public CServiceResponse(EServiceResponseStatus status) : this(status, null) { }

		public CServiceResponse(EServiceResponseStatus status, string message)
		{
			Status = status;
			Message = message;
		}

		[DataMember] public EServiceResponseStatus Status { get; set; }
		[DataMember] public string Message { get; set; }
	}
}
