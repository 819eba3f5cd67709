using System.Runtime.Serialization;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// The credentials sent with every client service call as the SOAP header "CAuthToken".
	/// </summary>
	[DataContract(Namespace = CAuthToken.HeaderNamespace)]
	public class CAuthToken
	{
		public const string HeaderName = "CAuthToken";
		public const string HeaderNamespace = "http://clientservice.example/";

		public CAuthToken(string username, string password)
		{
			Username = username;
			Password = password;
		}

		/// <summary>
		/// The token the next requests carry.
		/// </summary>
		public static CAuthToken Outgoing { get; set; }

		[DataMember] public string Username { get; set; }
		[DataMember] public string Password { get; set; }
	}
}
