/*
 * Flag bits 1, 2 and 4 combine; Caution with Alert is 5.
 */
using System;

namespace Dratavo.FenlaLia.Enumerations
{
	[Flags]
	public enum ECompatibilityLevel
	{
		Caution = 1,
		Warning = 2,
		Alert = 4
	}
}
