using System;
using System.Threading;

namespace Dratavo.FenlaLia.Common
{
	/// <summary>
	/// Collects garbage every few minutes while the client runs.
	/// </summary>
	public static class CMemoryManagement
	{
		private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
		private static Timer _timer;

		public static void Start()
		{
			if (_timer == null) _timer = new Timer(state => GC.Collect(), null, Interval, Interval);
		}

		public static void Stop()
		{
			if (_timer != null) _timer.Dispose();
			_timer = null;
		}
	}
}
