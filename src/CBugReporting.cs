/*
 * Builds and sends bug reports along two paths. Addon reports go as an HTML form post to a tracker
 * URL built from the addon's id, and the answer is read from the response headers. Client reports
 * first gather private diagnostics from the helper methods, which mostly catch their own errors
 * and return placeholder text; they then go as a ticket through a web service client that is
 * created and disposed per call. Crash and automatic reports turn an exception into a CBugReport
 * and send it through SubmitClientBugReport. Each outcome comes back as a CBugReportResponse
 * holding either a status or a ticket URL.
 */
#region Using Directives

using Dratavo.AddOns;
using Dratavo.FenlaLia.Common.com.dratavo;
using Dratavo.FenlaLia.Common.com.dratavo.clientsupport.ticketservice;
using Dratavo.FenlaLia.Common.Utilities;
using Dratavo.FenlaLia.Enumerations;
using Dratavo.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Security.AccessControl;

#endregion


namespace Dratavo.FenlaLia.Common
{
	public static class CBugReporting
	{
		#region Constants

		/// <summary>
		/// The {0} slot takes a project slug: the client slug for the public properties, or the
		/// addon's Id when an addon ticket is posted.
		/// </summary>
		private static readonly String sCurseforgeCreateTicketUrl = "https://www.tracker.example/projects/{0}/create-ticket/";
		private static readonly String sCurseforgeListTicketsUrl = "http://www.tracker.example/projects/{0}/tickets/";
		private static readonly String sCurseforgeClientSlug = "fenlalia-v4-windows";

		#endregion


		#region Public Properties

		/// <summary>
		/// Recomputed on every read by formatting the shared URL templates with the client's own
		/// slug.
		/// </summary>
		public static String ClientCreateTicketUrl
		{ get { return sCurseforgeCreateTicketUrl.FormatWith(sCurseforgeClientSlug); } }
		public static String ClientListTicketsUrl
		{ get { return sCurseforgeListTicketsUrl.FormatWith(sCurseforgeClientSlug); } }
		#endregion


		#region Private Methods

		/// <summary>
		/// Lists every installed addon of the addon's game instance, sorted by name, one "Name -
		/// InstalledFileName" per line; any exception, such as a null instance or collection, gives
		/// "Unknown" instead of failing the report.
		/// </summary>
		private static String GetInstalledAddonList(CInstalledAddOn addon)
		{
			try
			{
				return String.Join(Environment.NewLine, addon.GameInstance.InstalledAddOns.OrderBy(p => p.Name).Select(p => p.Name + " - " + p.InstalledFileName).ToArray());
			}
			catch
			{
				return "Unknown";
			}
		}

		/// <summary>
		/// Four lines, each ending in a newline, formatted with the current thread culture; after
		/// SubmitCrashReport has run on this thread, that culture is en-US.
		/// </summary>
		private static String GetTimeInfo()
		{
			String timeLabels = String.Empty;
			timeLabels += "UTC Time: " + DateTime.UtcNow.ToString() + Environment.NewLine;
			timeLabels += "Local Time: " + DateTime.Now.ToString() + Environment.NewLine;
			timeLabels += "Timezone: " + TimeZone.CurrentTimeZone.StandardName + Environment.NewLine;
			timeLabels += "Daylight Savings Time: " + TimeZone.CurrentTimeZone.IsDaylightSavingTime(DateTime.Now).ToString() + Environment.NewLine;
			return timeLabels;
		}

		/// <summary>
		/// Has no catch, so a failure here escapes SubmitClientBugReport to its caller. Working set
		/// goes through ToFriendlyByteSize, e.g. 52,428,800 bytes gives "50 MB".
		/// </summary>
		private static String GetSystemInfo()
		{
			String hardwareSystemLabels = String.Empty;
			hardwareSystemLabels += "Operating System: " + CSystemInformationUtility.GetOperatingSystemName() + Environment.NewLine;
			hardwareSystemLabels += "Service Pack: " + Environment.OSVersion.ServicePack + Environment.NewLine;
			hardwareSystemLabels += "RAM Used by Client: " + Environment.WorkingSet.ToFriendlyByteSize() + Environment.NewLine;
			hardwareSystemLabels += "Display Resolution: " + CSystemInformationUtility.GetDisplayResolution() + Environment.NewLine;
			hardwareSystemLabels += "Display DPI: " + CSystemInformationUtility.GetSystemDpi() + Environment.NewLine;
			return hardwareSystemLabels;
		}

		/// <summary>
		/// "None" for an empty list, one LongIdentifier per line otherwise, "Unable to Detect" on
		/// any exception.
		/// </summary>
		private static String GetIncompatibleProcesses()
		{
			try
			{
				System.Collections.Generic.List<CIncompatibleProcess> incompatibleProcesses = CRunningProcessHelper.GetAllIncompatibleProcesses();
				if (incompatibleProcesses.Count == 0) return "None";
				else return String.Join(Environment.NewLine, incompatibleProcesses.Select(p => p.LongIdentifier).ToArray());
			}
			catch
			{
				return "Unable to Detect";
			}
		}

		private static String GetUserSettings()
		{
			return CSystemInformationUtility.GetUserSettings();
		}

		/// <summary>
		/// Returns an empty string if the instance list cannot be read, otherwise one block per
		/// instance, separated by a blank line.
		/// </summary>
		private static String GetGameInstanceInfo()
		{
			String instanceInfo = String.Empty;
			System.Collections.Generic.List<CGameInstance> instances;
			try
			{
				// ToList works on a new list, so the loop walks a copy of the collection rather
				// than the database's own collection.
				instances = CGameInstanceDatabase.Instance.GamesInstances.ToList();
			}
			catch
			{
				return instanceInfo;
			}

			foreach (CGameInstance instance in instances)
			{
				try
				{
					// Each block already ends in a newline, so this extra one leaves a blank line
					// between blocks; the first block gets none.
					if (instanceInfo != String.Empty) instanceInfo += Environment.NewLine;
					instanceInfo += "Game Type: " + instance.Game.Name + Environment.NewLine;
					instanceInfo += "Game Label: " + instance.Name + Environment.NewLine;
					instanceInfo += "Game Path: " + instance.InstallPath + Environment.NewLine;
					instanceInfo += "Addon Path: " + instance.AddOnPath + Environment.NewLine;
					instanceInfo += "Has Sufficient Permissions: " + instance.HasSufficientPermissions + Environment.NewLine;
					instanceInfo += "Is Valid: " + instance.IsValid + Environment.NewLine;
					instanceInfo += "Is Enabled: " + instance.IsEnabled + Environment.NewLine;
					instanceInfo += "Folder Count: " + instance.CachedScans.Count + Environment.NewLine;
					instanceInfo += "Addon Count: " + instance.InstalledAddOns.Count + Environment.NewLine;
					// Folder Count above counts null scan entries too, while these four status
					// counts skip them.
					instanceInfo += "Scanning Security Exceptions: " + instance.CachedScans.Count(p => p != null && p.Status == EScanResultStatus.SecurityException) + Environment.NewLine;
					instanceInfo += "Scanning Unknown Exceptions: " + instance.CachedScans.Count(p => p != null && p.Status == EScanResultStatus.ScanException) + Environment.NewLine;
					instanceInfo += "Scanning Empty Directories: " + instance.CachedScans.Count(p => p != null && p.Status == EScanResultStatus.EmptyDirectory) + Environment.NewLine;
					instanceInfo += "Scanning Directories Not Found: " + instance.CachedScans.Count(p => p != null && p.Status == EScanResultStatus.FolderNotFound) + Environment.NewLine;
				}
				catch
				{
					// An instance that throws is skipped, but the lines it appended before the
					// failure stay in the text.
					continue;
				}
			}

			return instanceInfo;
		}

		/// <summary>
		/// Logs of at most 2000 characters are returned whole. Longer logs are split wherever a
		/// line starts with "[&lt;current year&gt;...] ", and only the last 20 pieces are kept.
		/// Split drops the matched prefixes, so the kept entries lose their timestamps, and a line
		/// stamped with another year does not start a new piece. Any exception gives an empty
		/// string.
		/// </summary>
		private static String GetRecentLogActivity()
		{
			try
			{
				Regex timeRegex = new Regex(@"^\[" + DateTime.Now.Year + @".*?\] ", RegexOptions.Multiline);
				String log = Logger.GetContents();
				if (log == null) return String.Empty;
				if (log.Length > 2000)
				{
					String[] items = timeRegex.Split(log);
					String data = String.Empty;
					// Walks backwards and prepends, keeping log order. With 50 pieces it joins
					// items[30] through items[49]; with fewer than 20, pos goes negative and the
					// loop stops after items[0].
					for (int i = 1; i <= 20; i++)
					{
						int pos = items.Length - i;
						if (pos < 0) break;
						else data = items[pos] + data;
					}
					return data;
				}
				return log;
			}
			catch
			{
				return String.Empty;
			}
		}


		#endregion

		#region Public Methods

		/// <summary>
		/// Needs a non-null addon with an InstalledFile, since both are read without a catch. The
		/// two inserts and the append leave the details ordered as "Submitted Via", "Installed
		/// Version", any earlier details, and "Installed Addons" last.
		/// </summary>
		public static CBugReportResponse SubmitCurseforgeBugReport(CBugReport report, CInstalledAddOn addon)
		{
			String url = null;

			report.InsertUserDetail(0, "Submitted Via", CUtility.GetClientAndOSVersion());
			report.AddUserDetail("Installed Addons", GetInstalledAddonList(addon));
			report.InsertUserDetail(1, "Installed Version", addon.InstalledFile.FileName);

			url = sCurseforgeCreateTicketUrl.FormatWith(addon.Id);
			if (url == null) return new CBugReportResponse(EBugReportStatus.UnknownError);

			// Only the title and details are URL-escaped; the enum descriptions and user id are
			// appended as they are. The user id and key identify the poster to the tracker.
			String formBody = "&name=" + Uri.EscapeDataString(report.Title) +
				"&description= " + Uri.EscapeDataString(report.GetCurseforgeDetails()) +
				"&markup_type=html" +
				"&type=" + report.CurseforgeTicketType.GetEnumDescription() +
				"&status=n" +
				"&priority=" + report.Priority.GetEnumDescription() +
				"&user_id=" + CServiceProxy.Instance.UserID +
				"&user_key=" + CClientLogin.GetCurseforgeKey();

			HttpWebRequest request = CHttpUtility.GetHttpWebRequest(url);
			// The server signals that the client was filtered through the X-FenlaLia-Filtered
			// response header checked below.
			if (report.BypassVersionFilter) request.Headers.Add("x-fenlalia-bypass-filter", "true");
			HttpWebResponse response = null;
			try
			{
				response = request.DoFormPost(formBody, 30, CHttpUtility.Proxy);
			}
			catch (WebException httpEx)
			{
				// Only a 403 protocol error is read as the author opting out; every other web
				// error propagates to the caller.
				if (httpEx.Status == WebExceptionStatus.ProtocolError && (httpEx.Response as HttpWebResponse).StatusCode == HttpStatusCode.Forbidden)
				{ return new CBugReportResponse(EBugReportStatus.AuthorOptedOut); }
				else { throw httpEx; }
			}

			// The filtered header wins over Location. A Location header carries the created
			// ticket's URL, and a response with neither header counts as an opt-out.
			using (response) // an open response holds its connection: after two, the next post times out
			if (response.Headers != null && response.Headers.AllKeys != null && response.Headers.AllKeys.Contains("X-FenlaLia-Filtered"))
			{ return new CBugReportResponse(EBugReportStatus.OutOfDateClient); }
			else if (response.Headers != null && response.Headers.AllKeys != null && response.Headers.AllKeys.Contains("Location"))
			{ return new CBugReportResponse(response.Headers["Location"]); }
			else { return new CBugReportResponse(EBugReportStatus.AuthorOptedOut); }
		}

		/// <summary>
		/// Attaches six private details in a fixed order, copies the report into a service ticket
		/// and submits it. Only the service call is inside the try: an exception there, or a null
		/// result, gives UnknownError, while failures in the detail helpers reach the caller.
		/// </summary>
		public static CBugReportResponse SubmitClientBugReport(CBugReport report)
		{
			report.AddPrivateDetail("User Settings", GetUserSettings());
			report.AddPrivateDetail("System Information", GetSystemInfo());
			report.AddPrivateDetail("Incompatible Processes", GetIncompatibleProcesses());
			report.AddPrivateDetail("Game Configuration", GetGameInstanceInfo());
			report.AddPrivateDetail("Time Details", GetTimeInfo());
			report.AddPrivateDetail("Log Data", GetRecentLogActivity());
			ClientSupportTicket ticket = new ClientSupportTicket();
			ticket.BypassVersionFilter = report.BypassVersionFilter;
			ticket.ClientVersion = CUtility.ApplicationVersion.ToString();
			ticket.Description = report.GetUserDetails();
			ticket.PrivateData = report.GetPrivateDetails();
			ticket.UserID = CServiceProxy.Instance.UserID;
			ticket.UsernameOrEmail = report.UsernameOrEmail;
			ticket.Name = report.Title;
			ticket.StackTraceHashCode = (Int32)report.StackTraceHash;
			ticket.TypeID = (Int32)report.TicketType;
			ticket.PriorityID = (Int32)report.Priority;

			SubmitTicketResult result = null;
			try
			{
				// A fresh client is created per submission and disposed as soon as the call
				// returns.
				using (TicketService ticketClient = GetTicketServiceClient())
				{
					result = ticketClient.SubmitTicket(ticket);
				}
			}
			catch
			{
				return new CBugReportResponse(EBugReportStatus.UnknownError);
			}

			if (result == null) return new CBugReportResponse(EBugReportStatus.UnknownError);
			switch (result.Status)
			{
				case SubmitTicketStatus.Successful:
					return new CBugReportResponse(result.TicketUrl);
				case SubmitTicketStatus.OutOfDateClient:
					return new CBugReportResponse(EBugReportStatus.OutOfDateClient);
				case SubmitTicketStatus.UnknownUser:
					return new CBugReportResponse(EBugReportStatus.UnknownUser);
				case SubmitTicketStatus.UnknownProductVersion:
					return new CBugReportResponse(EBugReportStatus.UnknownProductVersion);
				// Any status not listed falls through to UnknownError.
				default:
				case SubmitTicketStatus.UnknownError:
					return new CBugReportResponse(EBugReportStatus.UnknownError);
			}
		}

		/// <summary>
		/// Sets the shared proxy, default credentials, user agent and service URL; the caller owns
		/// the returned client and must dispose it.
		/// </summary>
		private static TicketService GetTicketServiceClient()
		{
			TicketService tickPortal = new TicketService(); ;
			tickPortal.Proxy = CHttpUtility.Proxy;
			tickPortal.UseDefaultCredentials = true;
			tickPortal.UserAgent = CUtility.UserAgent;
			tickPortal.Url = CClientServiceConstants.TicketServiceUrl;
			return tickPortal;
		}

		/// <summary>
		/// Switches the current thread to en-US and leaves it so, which affects all later
		/// formatting on this thread, including GetTimeInfo. If the exception details cannot be
		/// read, nothing is sent. The email goes both into UsernameOrEmail and into a private
		/// detail, and the submission result is discarded.
		/// </summary>
		public static void SubmitCrashReport(Exception exception, String emailAddress, String description)
		{
			String exceptionDetails = null;
			String exceptionClass = null;
			UInt32 exceptionHash = 0;
			try
			{
				Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
				Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
				exceptionClass = exception.GetType().Name;
				exceptionDetails = exception.CompleteDetails();
				exceptionHash = exception.ComputeHash();
			}
			catch
			{
				return;
			}
			CBugReport report = new CBugReport();
			report.Title = exceptionClass;
			report.TicketType = ETicketType.ClientCrash;
			report.Priority = EBugPriority.WillNotSubmit;
			report.UsernameOrEmail = emailAddress;
			report.StackTraceHash = exceptionHash;

			if (String.IsNullOrEmpty(emailAddress) == false)
			{ report.AddPrivateDetail("Username or Email Address", emailAddress); }
			if (String.IsNullOrEmpty(description) == false)
			{ report.AddUserDetail("How to Reproduce", description); }
			report.AddPrivateDetail("Exception Details", exceptionDetails);
			SubmitClientBugReport(report);
		}

		/// <summary>
		/// Same as SubmitAutoReport, but every exception is swallowed, including those from the
		/// detail helpers.
		/// </summary>
		public static void SafelySubmitAutoReport(Exception exception, String description)
		{
			try { SubmitAutoReport(exception, description); }
			catch { }
		}

		/// <summary>
		/// Unlike SubmitCrashReport, it changes no culture, computes no hash and sets the tracker
		/// ticket type to Bug. The username comes from settings, and a failure to read it is
		/// ignored. The report is built in full but sent only when that username is non-empty.
		/// </summary>
		public static void SubmitAutoReport(Exception exception, String description)
		{
			String exceptionDetails = null;
			String exceptionClass = null;
			try
			{
				exceptionClass = exception.GetType().Name;
				exceptionDetails = exception.CompleteDetails();
			}
			catch
			{
				return;
			}
			CBugReport report = new CBugReport();
			report.Title = exceptionClass;
			report.CurseforgeTicketType = ECurseforgeBugType.Bug;
			report.TicketType = ETicketType.AutoCrashReport;
			report.Priority = EBugPriority.WillNotSubmit;
			try { report.UsernameOrEmail = Dratavo.FenlaLia.Common.Properties.Settings.Default.Username; }
			catch { }

			if (String.IsNullOrEmpty(description) == false)
			{ report.AddPrivateDetail("Application Location", description); }
			report.AddPrivateDetail("Exception Details", exceptionDetails);
			if (String.IsNullOrEmpty(report.UsernameOrEmail)) return;
			SubmitClientBugReport(report);
		}

		#endregion
	}
}
