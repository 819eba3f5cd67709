using System.Collections.Generic;
using System.Linq;
using Dratavo.FenlaLia.Common;
using Dratavo.FenlaLia.Enumerations;
using Xunit;

namespace Dratavo.FenlaLia.Tests
{
	public class StartupTests
	{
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
