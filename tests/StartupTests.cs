using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Enumerations;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class StartupTests
	{
		/// <summary>
		/// FenlaLia.exe on a new HOME passes startup (Firewall fails: no Windows firewall), downloads the games and
		/// categories feeds, asks for credentials and saves them; its second start reuses the cache (the service's cache
		/// date is unchanged) and the saved credentials; with the stand-in down Connection fails and it exits 1.
		/// </summary>
		[Fact]
		public void FenlaLiaExeDownloadsTheFeedsOnceAndExitsOneWithoutTheService()
		{
			string home = Client.NewFolder("exe-home").FullName, output;
			int games = FeedDownloads("Games"), categories = FeedDownloads("Categories");
			Assert.True(RunProgram(home, Client.PremiumUser + "\n" + Client.PremiumPassword + "\n", null, out output) == 0, output);
			Assert.Matches(@"(?m)^Firewall +Failed to complete successfully\.$", output);
			Assert.Matches(@"(?m)^Connection +Successful$", output);
			Assert.Contains("Startup passed", output);
			Assert.Contains("User name: Password: Signed in as PremiumPal (user 1001, premium)", output);
			Assert.Equal(new[] { games + 1, categories + 1 }, new[] { FeedDownloads("Games"), FeedDownloads("Categories") });

			Assert.Equal(0, RunProgram(home, "", null, out output));
			Assert.DoesNotContain("User name", output);
			Assert.Contains("Signed in as PremiumPal (user 1001, premium)", output);
			Assert.Equal(new[] { games + 1, categories + 1 }, new[] { FeedDownloads("Games"), FeedDownloads("Categories") });

			TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			closed.Stop();
			Assert.Equal(1, RunProgram(home, "", "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port, out output));
			Assert.Matches(@"(?m)^Connection +Failed to complete successfully\.$", output);
			Assert.Contains("Startup failed", output);
			Assert.DoesNotContain("Signed in", output);
		}

		/// <summary>
		/// Runs FenlaLia.exe in a process of its own with the given HOME, standard input and (if given) proxy.
		/// </summary>
		public static int RunProgram(string home, string input, string proxy, out string output)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Program).Assembly.CodeBase).LocalPath + "\"")
			{
				UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
			};
			info.EnvironmentVariables["HOME"] = home;
			if (proxy != null)
				info.EnvironmentVariables["http_proxy"] = info.EnvironmentVariables["https_proxy"] = proxy;
			using (Process process = Process.Start(info))
			{
				process.StandardInput.Write(input);
				process.StandardInput.Close();
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		private static int FeedDownloads(string feed)
		{
			string log = Path.Combine(Environment.GetEnvironmentVariable("FENLALIA_RUN"), "stubs.log");
			return File.ReadAllLines(log).Count(p => p.Contains("GET http://clientupdate.example/feed/" + feed + ".zip -> 200"));
		}

		/// <summary>
		/// Startup passes with a failed Firewall task only when a Connection task succeeded, and never with
		/// another failed task.
		/// </summary>
		[Fact]
		public void FailedFirewallIsToleratedOnlyWhenConnectionPassed()
		{
			List<CStartupTask> saved = CStartupManager.Tasks.ToList();
			try
			{
				Assert.True(Run(false, true, true));
				Assert.False(Run(false, null, true));
				Assert.False(Run(true, true, false));
			}
			finally
			{
				CStartupManager.Tasks.Clear();
				CStartupManager.Tasks.AddRange(saved);
			}
		}

		private static bool Run(bool firewall, bool? connection, bool gameDatabase)
		{
			CStartupManager.Tasks.Clear();
			CStartupManager.Tasks.Add(new CStartupTask(EStartupTask.Firewall, () => firewall, System.TimeSpan.FromSeconds(5)));
			if (connection.HasValue)
				CStartupManager.Tasks.Add(new CStartupTask(EStartupTask.Connection, () => connection.Value, System.TimeSpan.FromSeconds(5)));
			CStartupManager.Tasks.Add(new CStartupTask(EStartupTask.GameDatabase, () => gameDatabase, System.TimeSpan.FromSeconds(5)));
			foreach (CStartupTask task in CStartupManager.Tasks)
				task.Execute();
			return CStartupManager.Passed;
		}
	}
}
