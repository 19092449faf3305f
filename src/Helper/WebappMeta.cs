/*
 * Holds three settable values: an app version code, a zip size and a UTC download time.
 */
using System;

namespace solbeto.Helper
{
    public class WebappMeta
    {
        public int AppVersionCode { get; set; }
        public long ZipSize { get; set; }
        public DateTime DownloadedAtUtc { get; set; }
    }
}
