using System;
using Dratavo.ClientService.Models;

namespace Dratavo.FenlaLia.Common
{
	public class CLoginResult
	{
		public bool IsSuccessful { get; set; }
		public EAuthenticationStatus Status { get; set; }

		/// <summary>
		/// A failed result; service faults carry the numeric status as their message.
		/// </summary>
		public static CLoginResult GetFromException(Exception ex)
		{
			int status;
			return new CLoginResult()
			{
				IsSuccessful = false,
				Status = Int32.TryParse(ex.Message, out status) ? (EAuthenticationStatus)status : EAuthenticationStatus.UnknownErrorTryAgainLater
			};
		}
	}
}
