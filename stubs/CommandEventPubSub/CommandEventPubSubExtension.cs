// Stand-in for the CommandEventPubSub library: only the members the program calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CommandEventPubSub
{
    /// <summary>
    /// The program's command events: a payload published under a CommandEventKeyData key goes to
    /// every handler of CommandEventPublished, on the publisher's thread. A retained payload is
    /// also kept as the key's last value in RetainedPayloads, for readers that come later.
    /// </summary>
    public static class CommandEventPubSubExtension
    {
        private static readonly ConcurrentDictionary<string, object> _retainedPayloads = new ConcurrentDictionary<string, object>();

        public static event Action<string, object> CommandEventPublished;

        public static IReadOnlyDictionary<string, object> RetainedPayloads => _retainedPayloads;

        /// <summary>
        /// isRetained false publishes only and drops any payload kept for the key.
        /// </summary>
        public static void PublishCommandEventPayload(string key, object payload, bool isRetained)
        {
            if (isRetained)
            {
                _retainedPayloads[key] = payload;
            }
            else
            {
                _retainedPayloads.TryRemove(key, out _);
            }
            CommandEventPublished?.Invoke(key, payload);
        }
    }
}
