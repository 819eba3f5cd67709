using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Common.Properties;
using Dratavo.FenlaLia.Common.Utilities;
using Dratavo.FenlaLia.Enumerations;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class IncompatibilityTests
	{
		private const ECompatibilityLevel CautionOrWarning = ECompatibilityLevel.Caution | ECompatibilityLevel.Warning;

		/// <summary>
		/// A running ESET process (a process-started entry) is named once, thanks to the alert history (then there
		/// is nothing to warn about), and again every time when all entries are asked for.
		/// </summary>
		[Fact]
		public void RunningIncompatibleProcessIsNamedOnce()
		{
			Assert.True(Client.SignIn().IsSuccessful);
			Settings.Default.IncompatibilityAlertHistory.Remove("eset");
			Process process = StartNamed("ekrn");
			try
			{
				Assert.Contains("ESET NOD32 Antivirus", CRunningProcessHelper.GetIncompatiblityMessage(EWarningFrequency.ProcessStarted, CautionOrWarning));
				Assert.True(Settings.Default.IncompatibilityAlertHistory.Contains("eset"));
				Assert.Null(CRunningProcessHelper.GetIncompatiblityMessage(EWarningFrequency.ProcessStarted, CautionOrWarning));
				Assert.Contains("ESET NOD32 Antivirus", CRunningProcessHelper.GetIncompatiblityMessage(EWarningFrequency.All, CautionOrWarning));
			}
			finally
			{
				process.Kill();
				Settings.Default.IncompatibilityAlertHistory.Remove("eset");
			}
		}

		/// <summary>
		/// A running-on-startup entry (Kaspersky) is named every time, only when that frequency is asked for, and
		/// entries of other levels are left out (nothing to warn about is null).
		/// </summary>
		[Fact]
		public void FrequencyAndLevelSelectTheEntries()
		{
			Process process = StartNamed("avp");
			try
			{
				for (int i = 0; i < 2; i++)
					Assert.Contains("Kaspersky", CRunningProcessHelper.GetIncompatiblityMessage(EWarningFrequency.ProcessRunningOnStartup, CautionOrWarning));
				Assert.False(Settings.Default.IncompatibilityAlertHistory.Contains("kaspersky"));
				Assert.DoesNotContain("Kaspersky", CRunningProcessHelper.GetIncompatiblityMessage(EWarningFrequency.ProcessStarted, CautionOrWarning) ?? "");
				Assert.Null(CRunningProcessHelper.GetIncompatiblityMessage(EWarningFrequency.All, ECompatibilityLevel.Alert));
				Assert.Contains(CRunningProcessHelper.GetAllIncompatibleProcesses(), p => p.Identifier == "kaspersky");
			}
			finally
			{
				process.Kill();
			}
		}

		/// <summary>
		/// With every core busy, the CPU sample says the machine is not idle.
		/// </summary>
		[Fact]
		public void BusyMachineIsNotIdle()
		{
			bool stop = false;
			for (int i = 0; i < Environment.ProcessorCount; i++)
				new Thread(() => { while (!Volatile.Read(ref stop)) { } }) { IsBackground = true }.Start();
			try
			{
				Assert.False(CSystemUtility.Instance.IsIdle);
			}
			finally
			{
				Volatile.Write(ref stop, true);
			}
		}

		/// <summary>
		/// Runs a copy of sleep under the given process name.
		/// </summary>
		private static Process StartNamed(string name)
		{
			string path = Path.Combine(Client.NewFolder("process").FullName, name);
			File.Copy("/bin/sleep", path);
			Process process = Process.Start(path, "120");
			// Until it has exec'd, the child still goes by the test host's name.
			Assert.True(Client.WaitFor(() => Process.GetProcessesByName(name).Length > 0, 10));
			return process;
		}
	}
}
