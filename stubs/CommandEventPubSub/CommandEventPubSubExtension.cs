// Stand-in for the CommandEventPubSub library: only the members the program calls.
namespace CommandEventPubSub
{
    /// <summary>
    /// The program's command events. Nothing in this program subscribes to them or reads a retained
    /// payload, so publishing hands the payload to no one.
    /// </summary>
    public static class CommandEventPubSubExtension
    {
        public static void PublishCommandEventPayload(string key, object payload, bool isRetained)
        {
        }
    }
}
