/*
 * Provides BitmapImage objects for image URLs through three layers, tried in order by Get. The
 * first is an in-memory dictionary keyed by URL and decode width. The second is files on disk
 * named by a hash of the URL, and the third is the network. After a network load completes, or on
 * a disk hit first revalidated after Refresh, BeginCacheToDisk downloads the bytes again in a
 * background task. If those bytes differ from the disk file, it writes them to disk and evicts the
 * URL's memory entries. The dictionary and the in-progress and revalidation sets are guarded by
 * _sync, and a semaphore throttles the download-and-write tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace solbeto.Helper
{
    /// <summary>
    /// In-memory and on-disk cache for product pictures shown in WPF Image controls.
    /// Images found on disk are decoded and frozen; images loaded from the network
    /// are written to disk once their download completes.
    /// </summary>
    public static class ImageCache
    {
        /// <summary>
        /// Guards _cache, _downloading and _pendingRevalidation; disk and network work happen
        /// outside this lock.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Keys are the URL, a '|' and the decode width, so one URL can have several entries.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> _cache = new Dictionary<string, BitmapImage>();
        /// <summary>
        /// URLs with a background download in progress, so each URL is fetched by only one task at
        /// a time.
        /// </summary>
        private static readonly HashSet<string> _downloading = new HashSet<string>();

        /// <summary>Disk cache location under LocalAppData.</summary>
        private static readonly string CacheFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLAREX", "ImageCache");

        private const int DECODE_PIXEL_WIDTH = 200;

        /// <summary>Returns the image for <paramref name="url"/> from memory, disk or the network.</summary>
        public static BitmapImage Get(string url, bool isThumbnail = false, int decodePixelWidth = 200)
        {
            // Thumbnail rewriting is skipped when the high-resolution setting is on.
            if (isThumbnail && !Utility.Instance.SolveNorettings.useHighProductImageResolution)
                url = GetThumbnailUrl(url);

            // A relative, blank or null URL makes this throw before any cache lookup.
            Uri uri = new Uri(url, UriKind.Absolute);
            // E.g. a.png at width 200 gives the key "a.png|200".
            string key = url + "|" + decodePixelWidth;
            BitmapImage bitmap;

            // The lock is released between this lookup and the inserts below, so two callers that
            // miss at the same time both load, and the later insert replaces the earlier one.
            lock (_sync)
            {
                if (_cache.TryGetValue(key, out bitmap))
                {
                    return bitmap;
                }
            }

            bitmap = LoadFromDisk(url, decodePixelWidth);
            if (bitmap != null)
            {
                // Before any Refresh the revalidation set is null, so a disk hit never starts a
                // revalidation.
                if (ShouldRevalidate(url))
                    BeginCacheToDisk(url, revalidate: true);

                lock (_sync)
                {
                    MakeRoomLocked();
                    _cache[key] = bitmap;
                }
                return bitmap;
            }

            // The returned bitmap is still downloading and is not frozen; it fills in once the
            // download completes.
            bitmap = LoadFromNetwork(uri, decodePixelWidth);
            // After the download, the bytes are fetched again by URL and written to disk; a failed
            // download removes the entry so the next Get retries.
            bitmap.DownloadCompleted += (s, e) => BeginCacheToDisk(url, revalidate: false);
            bitmap.DownloadFailed += (s, e) => Evict(url);
            lock (_sync)
            {
                MakeRoomLocked();
                _cache[key] = bitmap;
            }
            return bitmap;
        }

        /// <summary>
        /// Drops the in-memory cache and lets every disk-cached image be
        /// revalidated against the server once more.
        /// </summary>
        public static void Refresh()
        {
            lock (_sync)
            {
                _cache.Clear();
                // An empty set makes every URL eligible again for one revalidation through
                // ShouldRevalidate.
                _pendingRevalidation = new HashSet<string>();
            }
        }

        public static string GetThumbnailUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;

            // Only the /product/ path segment is rewritten; a URL without it comes back unchanged.
            return url.Replace("/product/", "/thumbnail_product/");
        }

        /// <summary>
        /// Drops every in-memory entry for the URL, whatever its decode width.
        /// </summary>
        private static void Evict(string url)
        {
            lock (_sync)
            {
                // The trailing '|' keeps one URL from matching a longer one, e.g. evicting a.png
                // does not remove a.png2|200.
                string prefix = url + "|";
                // Keys are copied to a list first, because a Dictionary cannot be modified while
                // its keys are being enumerated.
                var stale = _cache.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                foreach (string key in stale)
                    _cache.Remove(key);
            }
        }

        private static bool ShouldRevalidate(string url)
        {
            lock (_sync)
            {
                // HashSet.Add returns false for a URL already present, so each URL is revalidated
                // at most once per Refresh.
                return _pendingRevalidation != null && _pendingRevalidation.Add(url);
            }
        }

        /// <summary>URLs already revalidated since the last refresh.</summary>
        private static HashSet<string> _pendingRevalidation;

        /// <summary>
        /// Returns null for a missing file, an empty file or any read or decode error, which sends
        /// Get on to the network.
        /// </summary>
        private static BitmapImage LoadFromDisk(string url, int decodePixelWidth)
        {
            try
            {
                string path = GetCacheFilePath(url);
                if (!File.Exists(path))
                    return null;

                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0)
                    return null;

                return DecodeBytes(bytes, decodePixelWidth);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static BitmapImage DecodeBytes(byte[] bytes, int decodePixelWidth)
        {
            using (var stream = new MemoryStream(bytes))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream can be disposed right
                // after; Freeze then makes the bitmap usable from other threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = decodePixelWidth;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }

        private static BitmapImage LoadFromNetwork(Uri uri, int decodePixelWidth)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = decodePixelWidth;
            // The request may be served from the system HTTP cache when a copy is there.
            bitmap.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheIfAvailable);
            bitmap.UriSource = uri;
            bitmap.EndInit();
            return bitmap;
        }

        /// <summary>
        /// Downloads a product image off the UI thread and stores it on disk.
        /// </summary>
        private static void BeginCacheToDisk(string url, bool revalidate)
        {
            lock (_sync)
            {
                // A second call for a URL that is already downloading returns at once.
                if (!_downloading.Add(url))
                    return;
            }

            Task.Run(async () =>
            {
                try
                {
                    // At most four tasks hold the gate at a time; if waiting fails, the URL is
                    // freed and no permit is released.
                    await _writeGate.WaitAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    lock (_sync) { _downloading.Remove(url); }
                    return;
                }

                string tempPath = null;
                try
                {
                    Directory.CreateDirectory(CacheFolderPath);

                    byte[] freshBytes;
                    using (var client = new WebClient())
                    {
                        // Revalidation reloads from the server; otherwise a cached
                        // response is used when available.
                        RequestCacheLevel cachePolicy =
                            revalidate ? RequestCacheLevel.Reload : RequestCacheLevel.CacheIfAvailable;
                        // Reload skips the HTTP cache, so a changed file on the server is picked
                        // up.
                        client.CachePolicy = new RequestCachePolicy(cachePolicy);
                        freshBytes = client.DownloadData(url);
                    }

                    // An empty response leaves the disk file as it is; the finally block still
                    // frees the URL and the gate.
                    if (freshBytes == null || freshBytes.Length == 0)
                        return;

                    string destPath = GetCacheFilePath(url);
                    // Identical bytes mean nothing changed, so the file is not rewritten and the
                    // memory entries stay.
                    if (File.Exists(destPath) && FileHasSameBytes(destPath, freshBytes))
                        return;

                    tempPath = destPath + ".tmp";
                    // The bytes go to a .tmp file first, which is then copied over the cache file;
                    // the temp file is deleted in the finally block.
                    File.WriteAllBytes(tempPath, freshBytes);
                    File.Copy(tempPath, destPath, overwrite: true);
                    // Memory entries are dropped so the next Get decodes the new file from disk,
                    // e.g. a still-unfrozen network bitmap is replaced by a frozen disk bitmap on
                    // the following call.
                    Evict(url);
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (tempPath != null)
                    {
                        try
                        {
                            if (File.Exists(tempPath))
                                File.Delete(tempPath);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    lock (_sync)
                    {
                        _downloading.Remove(url);
                    }
                    try
                    {
                        _writeGate.Release();
                    }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// Compares the lengths, then each byte; any read error counts as different, so the file
        /// gets rewritten.
        /// </summary>
        private static bool FileHasSameBytes(string path, byte[] candidate)
        {
            try
            {
                byte[] existing = File.ReadAllBytes(path);
                if (existing.Length != candidate.Length)
                    return false;

                for (int i = 0; i < existing.Length; i++)
                {
                    if (existing[i] != candidate[i])
                        return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deterministic on-disk name for a product image URL. SHA-1 is fine
        /// here: this is a cache key, not a security boundary.
        /// </summary>
        private static string GetCacheFilePath(string url)
        {
            return Path.Combine(CacheFolderPath, GetCacheFileName(url));
        }

        /// <summary>
        /// SHA-1 gives 20 bytes, written as 40 lowercase hex characters with no extension, so the
        /// same URL always maps to the same file name.
        /// </summary>
        private static string GetCacheFileName(string url)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(url));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        // Bounds for the in-memory cache and for concurrent disk writes.
        private const int MAX_MEMORY_ENTRIES = 500;
        private const int MAX_CONCURRENT_CACHE_WRITES = 4;

        /// <summary>
        /// Clears the in-memory cache once it reaches its limit. Callers hold _sync.
        /// </summary>
        private static void MakeRoomLocked()
        {
            // At 500 entries the whole dictionary is emptied, not just the oldest entries, before
            // the caller adds its new entry.
            if (_cache.Count >= MAX_MEMORY_ENTRIES)
                _cache.Clear();
        }
        /// <summary>
        /// Limits BeginCacheToDisk to four downloads and writes at once; each permit acquired there
        /// is released in its finally block.
        /// </summary>
        private static readonly SemaphoreSlim _writeGate = new SemaphoreSlim(MAX_CONCURRENT_CACHE_WRITES);

        /// <summary>
        /// Deletes cached files not accessed within the retention window so the cache does not
        /// grow forever.
        /// </summary>
        public static void PruneOldFiles(int maxAgeDays = 60)
        {
            // Runs in the background and returns at once; errors for single files or for the
            // folder are ignored.
            Task.Run(() =>
            {
                try
                {
                    if (!Directory.Exists(CacheFolderPath))
                        return;
                    // The sign of maxAgeDays is ignored, e.g. -30 and 30 both delete files last
                    // accessed more than 30 days ago.
                    DateTime cutoff = DateTime.UtcNow.AddDays(-Math.Abs(maxAgeDays));
                    foreach (string file in Directory.GetFiles(CacheFolderPath))
                    {
                        try
                        {
                            // Every file in the folder is checked, including leftover .tmp files.
                            if (File.GetLastAccessTimeUtc(file) < cutoff)
                                File.Delete(file);
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            });
        }
    }
}
