/*
 * Flags 1 and 2; All is 3, both together.
 */
using System;

namespace Dratavo.FenlaLia.Enumerations
{
	[Flags]
	public enum EWarningFrequency
	{
		ProcessStarted = 1,
		ProcessRunningOnStartup = 2,
		All = ProcessStarted | ProcessRunningOnStartup
	}
}
