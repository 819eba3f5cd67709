namespace Dratavo.ClientService.Models
{
	/// <summary>
	/// The server's numeric codes, carried as the message of a FaultException.
	/// </summary>
	public enum EAuthenticationStatus
	{
		Successful = 0,
		InvalidCredentials = 1,
		InvalidUsername = 2,
		InvalidEmail = 3,
		InvalidPassword = 4,
		UserNotFound = 5,
		UsernameOrEmailNotSet = 6,
		AlreadyLoggedIn = 7,
		NotLoggedIn = 8,
		ProductNotFound = 9,
		NonPremiumSubscription = 10,
		ExpiredPremium = 11,
		NoLongerPremium = 12,
		NoSubscriptionControl = 13,
		CouldNotControlPremiumSubscription = 14,
		UnknownErrorTryAgainLater = 15
	}
}
