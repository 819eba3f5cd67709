/*
 * Pairs a display label with a time span. It is serializable and has a parameterless constructor,
 * so both values can also be set through the properties.
 */
using System;

namespace Dratavo.FenlaLia.Common
{
    [Serializable()]
    public class CUpdateFrequency
    {
        public string Label
        {
            get;
            set;
        }
        public TimeSpan Frequency
        {
            get;
            set;
        }

        public CUpdateFrequency()
        {
        }
        
        public CUpdateFrequency(string label, TimeSpan frequency)
        {
            this.Label = label;
            this.Frequency = frequency;
        }
    }
}
