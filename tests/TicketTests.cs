using System;
using System.IO;
using System.Linq;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Common.Properties;
using Dratavo.FenlaLia.Enumerations;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class TicketTests
	{
		/// <summary>
		/// A report on an installed add-on is posted to the add-on's tracker and comes back as the ticket's URL,
		/// which the tracker's list then holds; a 403 (the author of 105 opted out) is AuthorOptedOut, a filtered
		/// reply (104 takes tickets from client 6.0 on) is OutOfDateClient unless the report bypasses the filter.
		/// </summary>
		[Fact]
		public void AddOnReportBecomesATrackerTicket()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			CGameInstance instance = SyncTests.Install("ticket", null, 1011, 1020, 1041, 1051);
			try
			{
				string title = "Meter resets " + CUtility.UniqueNumber;
				CBugReportResponse filed = Submit(instance, 102, title, false);
				Assert.Equal(EBugReportStatus.Successful, filed.Status);
				Assert.StartsWith("https://www.tracker.example/projects/102/tickets/", filed.TicketUrl);
				string list = CHttpUtility.GetWebClient().DownloadString("http://www.tracker.example/projects/102/tickets/");
				Assert.Contains("#" + filed.TicketUrl.TrimEnd('/').Split('/').Last() + " [d/n/n] " + title, list);

				Assert.Equal(EBugReportStatus.AuthorOptedOut, Submit(instance, 105, "Frames", false).Status);
				Assert.Equal(EBugReportStatus.OutOfDateClient, Submit(instance, 104, "Buttons", false).Status);
				Assert.Equal(EBugReportStatus.Successful, Submit(instance, 104, "Buttons", true).Status);
			}
			finally
			{
				SyncTests.Remove(instance);
			}
		}

		private static CBugReportResponse Submit(CGameInstance instance, int addOnId, string title, bool bypassFilter)
		{
			CBugReport report = new CBugReport { Title = title, CurseforgeTicketType = ECurseforgeBugType.Bug, Priority = EBugPriority.WillNotSubmit, BypassVersionFilter = bypassFilter };
			report.AddUserDetail("Description", "Seen after a reload.");
			return CBugReporting.SubmitCurseforgeBugReport(report, instance.InstalledAddOns.First(p => p.Id == addOnId));
		}

		/// <summary>
		/// Crash and auto reports gather the system information first, which reads WPF's SystemParameters: under
		/// Mono that throws before the ticket service is reached (so SubmitClientBugReport and SubmitCrashReport
		/// throw too). An auto report without a saved user name is dropped before that; SafelySubmitAutoReport
		/// never throws.
		/// </summary>
		[Fact]
		public void AutoReportIsSentOnlyForASavedUserAndSafelyNeverThrows()
		{
			string saved = Settings.Default.Username;
			Exception crash = new InvalidOperationException("boom");
			try
			{
				Settings.Default.Username = "";
				CBugReporting.SubmitAutoReport(crash, "TicketTests");
				Settings.Default.Username = Client.PremiumUser;
				Assert.Contains("PresentationFramework", Assert.Throws<FileNotFoundException>(() => CBugReporting.SubmitAutoReport(crash, "TicketTests")).Message);
				CBugReporting.SafelySubmitAutoReport(crash, "TicketTests");
			}
			finally
			{
				Settings.Default.Username = saved;
			}
		}
	}
}
