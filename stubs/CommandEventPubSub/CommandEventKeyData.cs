// Stand-in for the CommandEventPubSub library: only the members the program calls.
namespace CommandEventPubSub
{
    /// <summary>
    /// The keys that command events are published under.
    /// </summary>
    public static class CommandEventKeyData
    {
        /// <summary>
        /// The serial-numbered products held in paused sales (a list of Product), so that a sale
        /// does not take a serial number already held.
        /// </summary>
        public const string LOAD_PAUSE_SALE_SERIAL_NUMBER_FROM_SALE = "LOAD_PAUSE_SALE_SERIAL_NUMBER_FROM_SALE";
    }
}
