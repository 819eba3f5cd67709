using System;
using System.Diagnostics;
using System.Web;

using Dratavo.FenlaLia.Localization;
using Dratavo.Extensions;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Builds portal links and opens them with the shell's default handler.
	/// </summary>
	public class CLinkUtility
	{
		/// <summary>
		/// Opens the specified url
		/// </summary>
		public static void LaunchWebsite(string url)
		{
			// Transition from the beta site
			if (url.Contains("beta-portal.example"))
			{
				url = url.Replace("beta-portal.example", "portal.example");
			}

			try
			{
				// Launch failures are logged, never thrown to the caller.
				Process.Start(url);
			}
			catch (Exception ex)
			{
				Logger.Log("Failed to launch web site! URL: {0}, Message: {1}.", ELogLevel.Error, url, ex.Message);
			}
		}

		/// <summary>
		/// Gets the url to sign up for the newsletter
		/// </summary>
		public static string GetNewsletterSignupUrl()
		{
			// Redirect for newsletter sign up
			string signupUrlFormat = "https://auth.portal.example/NetworkService.asmx/setSession?sessionID={0}&redirectUrl={1}";
			// The session id lets the auth endpoint sign the browser in before redirecting to the
			// target page.
			return signupUrlFormat.FormatWith(CServiceProxy.Instance.SessionID, ClientResources.Url_NewsletterSignup);
		}

		/// <summary>
		/// Gets the url of the Premium Signup Page
		/// </summary>
		public static string GetPremiumSignupUrl()
		{
			// Redirect for Premium Signup
			string signupUrlFormat = "https://auth.portal.example/NetworkService.asmx/setSession?sessionID={0}&redirectUrl={1}";
			return signupUrlFormat.FormatWith(CServiceProxy.Instance.SessionID, ClientResources.Url_PremiumSignup);
		}

		/// <summary>
		/// Gets the general client support form link.
		/// </summary>
		public static string GetClientSupportUrl()
		{
			// Redirect for client support
			string supportUrlFormat = "https://auth.portal.example/NetworkService.asmx/setSession?sessionID={0}&redirectUrl={1}";
			return supportUrlFormat.FormatWith(CServiceProxy.Instance.SessionID, ClientResources.Url_ClientSupport);
		}

		public static string GetUserTicketsUrl()
		{
			// Redirect to user tickets
			string userTicketsFormat = "http://clientsupport.portal.example/user.aspx?id={0}#tickets";
			// This link carries only the user id and no session, so the browser is not signed in
			// through the auth redirect.
			return userTicketsFormat.FormatWith(CServiceProxy.Instance.UserID);
		}

		public static void LaunchPremiumSignup()
		{
			LaunchWebsite(GetPremiumSignupUrl());
		}

		public static void LaunchNewsletterSignup()
		{
			LaunchWebsite(GetNewsletterSignupUrl());
		}

		public static void LaunchClientSupport()
		{
			LaunchWebsite(GetClientSupportUrl());
		}

		public static void LaunchUserTickets()
		{
			LaunchWebsite(GetUserTicketsUrl());
		}
	}
}
