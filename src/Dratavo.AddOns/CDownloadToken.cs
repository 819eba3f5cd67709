/*
 * Data contract holding an IP address and a timestamp, without binary serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Dratavo.AddOns
{
	[DataContract]
	public class CDownloadToken
	{
		[DataMember] public string IPAddress { get; set; }
		[DataMember] public DateTime Timestamp { get; set; }
	}
}
