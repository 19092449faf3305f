// Stand-in for CefSharp (core assembly): the global start and stop of the browser engine. No
// engine is here, so Initialize only records that the program asked for it.
namespace CefSharp
{
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettingsBase settings)
        {
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }

    /// <summary>
    /// The settings the engine starts with.
    /// </summary>
    public abstract class CefSettingsBase
    {
        public string CachePath { get; set; }

        public string RootCachePath { get; set; }
    }
}
