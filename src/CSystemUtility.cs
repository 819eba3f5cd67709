/*
 * Reports whether total CPU load is below 25 percent, measured with a performance counter over a
 * one-second window.
 */
namespace Dratavo.FenlaLia.Common
{
	using Dratavo.FenlaLia.Common;
	using Dratavo.FenlaLia.Common.Utilities;
	using Dratavo.FenlaLia.Enumerations;
	using System;
	using System.Diagnostics;
    using System.Security.Principal;
    using System.Windows.Forms;

    public class CSystemUtility: BaseSingleton<CSystemUtility>
	{
		private const float CpuIdleThreshold = 25.0f;
		private readonly PerformanceCounter _cpuCounter;

		/// <summary>
		/// If the counter can't be created, the failure is logged and IsIdle always reports true.
		/// </summary>
		public CSystemUtility()
		{
			try {
				_cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
			} catch (Exception ex) {
				Logger.Log("CSystemUtility - Unable to create performance counter. Details: {0}", ELogLevel.Error, ex.CompleteDetails());
			}
		}

		public bool IsIdle
		{
			get
			{
				if (_cpuCounter == null) {
					return true;
				}
				return GetIsIdle();
			}
		}

		/// <summary>
		/// Blocks the calling thread for about a second between the two samples, and any error
		/// while sampling also counts as idle.
		/// </summary>
		private bool GetIsIdle()
		{
			try {
				CounterSample sample1 = _cpuCounter.NextSample();
				System.Threading.Thread.Sleep(1000);
				CounterSample sample2 = _cpuCounter.NextSample();

				float value = CounterSample.Calculate(sample1, sample2);
				return value < CpuIdleThreshold;
			} catch {
				return true;
			}
		}
	}
}
