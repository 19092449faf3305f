// Stand-in for Microsoft.AppCenter.Analytics: the event tracking the program calls.
// Events are recorded nowhere.
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
        }
    }
}
