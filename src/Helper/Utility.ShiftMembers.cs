using System.Collections.Generic;
using solbeto.Extensions;
using solbeto.Model;

namespace solbeto.Helper
{
    /// <summary>
    /// Members that the shift screens (open and close shift) and the kiosk payment view use.
    /// </summary>
    public sealed partial class Utility
    {
        /// <summary>
        /// Set once the class-wide TextBoxBase focus handler of the soft keyboard is registered,
        /// so later views do not register it again.
        /// </summary>
        public bool isInitialSoftKeyboardEventRegistered { get; set; }

        /// <summary>
        /// The ways a shift's cash can be counted, built anew on every call: value "0" counts by
        /// keypad, value "1" by the cash machine. The shift screens select [0] or [1] by index and
        /// test the machine option by its value "1".
        /// </summary>
        public List<StringData> GetCashAuditOptionsForShift()
        {
            return new List<StringData>()
            {
                new StringData() { name = "EnterManually".Translate() ?? "", value = "0" },
                new StringData() { name = "CashCountingMachine".Translate() ?? "", value = "1" },
            };
        }
    }
}
