/*
 * Extension methods that walk an exception and its InnerException chain from outermost to
 * innermost, collecting details, types or stack traces. ComputeHash builds on GetAllStackTraces to
 * give a stamp that groups similar failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dratavo.FenlaLia.Common
{
    public static class CExceptionExtension
    {
        private const int SEED = 1;

        public static string CompleteDetails(this Exception ex)
        {
            string retVal = string.Empty;

            while(ex != null)
            {
                if(retVal != string.Empty) retVal = retVal + Environment.NewLine;

                retVal = retVal +
                    "Type: " + ex.GetType().ToString() + Environment.NewLine + Environment.NewLine +
                    "Message: " + ex.Message + Environment.NewLine + Environment.NewLine +
                    "Stack Trace: " + ex.StackTrace + Environment.NewLine;

                ex = ex.InnerException;
            }

            return retVal;
        }

        /// <summary>
        /// Hashes the outer exception's type name joined with every stack trace in the chain, but
        /// no messages, so the same failure with different message text gets the same value. For
        /// example, an InvalidOperationException with traces A and B hashes
        /// "InvalidOperationException-A-B" with the fixed seed.
        /// </summary>
        public static uint ComputeHash(this Exception ex)
        {
            string stampString = ex.GetType().Name + "-" + string.Join("-", ex.GetAllStackTraces());
            byte[] stampBytes = Encoding.UTF8.GetBytes(stampString);
            return Dratavo.MurmurHash.MurmurHash2.GetHashCode(ref stampBytes, stampBytes.Length, SEED);
        }

        public static List<Type> GetAllTypes(this Exception ex)
        {
            List<Type> types = new List<Type>();
            while(ex != null)
            {
                types.Add(ex.GetType());
                ex = ex.InnerException;
            }
            return types;
        }
        /// <summary>
        /// Matches exact types only, because List.Contains compares with Equals, so a subclass of t
        /// is not found.
        /// </summary>
        public static bool ContainsType(this Exception ex, Type t)
        {
            try
            {
                return GetAllTypes(ex).Contains(t);
            }
            catch { return false; }
        }

        public static string[] GetAllStackTraces(this Exception ex)
        {
            List<string> stackTraces = new List<string>();
            while(ex != null)
            {
                // A missing trace becomes an empty string, so each exception keeps its place in
                // the joined stamp.
                stackTraces.Add(ex.StackTrace ?? string.Empty);
                ex = ex.InnerException;
            }
            return stackTraces.ToArray();
        }
    }
}
