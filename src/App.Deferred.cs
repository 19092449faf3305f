using solbeto.Helper;

namespace solbeto
{
    public partial class App
    {
        /// <summary>Work that waits until the main window shows.</summary>
        static partial void StartDeferredServices()
        {
            // Deletes cached images not used for 60 days, in the background.
            ImageCache.PruneOldFiles();
        }
    }
}
