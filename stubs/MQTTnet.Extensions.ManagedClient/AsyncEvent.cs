// Stand-in helper for MQTTnet 3/4: raises an event of the Func<TArgs, Task> form the program's
// handlers use, one handler after the other.
using System;
using System.Threading.Tasks;

namespace MQTTnet
{
    internal static class AsyncEvent
    {
        internal static async Task InvokeAsync<TArgs>(Func<TArgs, Task> handlers, TArgs args)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Func<TArgs, Task> handler in handlers.GetInvocationList())
            {
                await handler(args).ConfigureAwait(false);
            }
        }
    }
}
