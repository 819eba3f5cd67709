using System;
using System.Runtime.InteropServices;

namespace Dratavo.FenlaLia.Common
{
    public class CTimeUtility
    {
        /// <summary>
        /// Field order must match the Win32 SYSTEMTIME layout. Reordering the fields breaks
        /// marshalling.
        /// </summary>
        public struct SYSTEMTIME
        {
            public short wYear;
            public short wMonth;
            public short wDayOfWeek;
            public short wDay;
            public short wHour;
            public short wMinute;
            public short wSecond;
            public short wMilliseconds;
        }

        [DllImport("kernel32.dll", EntryPoint = "SetSystemTime", SetLastError = true)]
        public extern static bool SetSystemTime([In] ref SYSTEMTIME st);

        /// <summary>
        /// Sets the system's datetime to the time and date provided.  
        /// If the server time isn't withing 3 minutes of the computers clock, return false.
        /// </summary>
        /// <param name="serverUtc">Should already be checked for correctness</param>
        /// <returns>Returns true if it set the system clock match the server's</returns>
        public static bool SetSystemTime(DateTime serverUtc)
        {
            try
            {
                SYSTEMTIME time = new SYSTEMTIME();
                // The fields are copied as given with no time zone conversion, and SetSystemTime
                // expects UTC.
                time.wYear = (short)serverUtc.Year;
                time.wMonth = (short)serverUtc.Month;
                time.wDay = (short)serverUtc.Day;
                time.wHour = (short)serverUtc.Hour;
                time.wMinute = (short)serverUtc.Minute;
                time.wSecond = (short)serverUtc.Second;
                time.wMilliseconds = (short)serverUtc.Millisecond;

                // Success is judged by reading the clock again afterwards. The result is true only
                // when the clock is now within 3 minutes of serverUtc.
                SetSystemTime(ref time);

                //if the time is off by at least 3 minutes lets just return false
                if (Math.Abs(serverUtc.Subtract(DateTime.UtcNow).TotalMinutes) < 3)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
