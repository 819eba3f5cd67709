/*
 * An exception type that adds nothing beyond its message.
 */
using System;

namespace Dratavo.FenlaLia.Common
{
    public class FirewallHelperException : Exception
    {
        public FirewallHelperException(string message) : base(message) { }
    }
}
