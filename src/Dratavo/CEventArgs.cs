using System;

namespace Dratavo
{
    public class CEventArgs<T> : EventArgs
    {
        public CEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    /// <summary>
    /// Derives from CEventArgs&lt;T1&gt;, so a handler taking the one-value form can subscribe.
    /// </summary>
    public class CEventArgs<T1, T2> : CEventArgs<T1>
    {
        public CEventArgs(T1 value, T2 value2) : base(value)
        {
            Value2 = value2;
        }

        public T2 Value2 { get; private set; }
    }
}
