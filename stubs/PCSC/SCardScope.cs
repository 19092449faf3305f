// Stand-in for PCSC (pcsc-sharp): the PC/SC names the program uses.
// No smart-card service is reached here: no reader is attached and no card is inserted.
using System;

namespace PCSC
{
    /// <summary>
    /// The scope of a PC/SC context.
    /// </summary>
    public enum SCardScope
    {
        User = 0,
        Terminal = 1,
        System = 2
    }

    /// <summary>
    /// The state of a card in a reader, as flags.
    /// </summary>
    [Flags]
    public enum SCRState
    {
        Unknown = 0,
        Absent = 1 << 1,
        Present = 1 << 2
    }
}
