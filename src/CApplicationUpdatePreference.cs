/*
 * Pairs an application update preference value with the text label shown for it.
 */
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
    public class CApplicationUpdatePreference
    {
        public EApplicationUpdatePreference Value { get; set; }
        public string Label { get; set; }
    }
}
