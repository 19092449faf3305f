/*
 * Kiosk message names as string constants; each value spells the same text as its own identifier.
 */
namespace solbeto.Events
{
    public static class KioskMessages
    {
        public const string EXIT = "EXIT";
        public const string EXIT_WITH_COUNT_DOWN = "EXIT_WITH_COUNT_DOWN";
        public const string RELOAD = "RELOAD";
        public const string GO_HOME_PAGE = "GO_HOME_PAGE";
        public const string OPEN_TRANSACTION_HISTORY = "OPEN_TRANSACTION_HISTORY";
    }
}
