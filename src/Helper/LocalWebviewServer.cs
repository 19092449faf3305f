using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace solbeto.Helper
{
    /// <summary>
    /// The program's local web server for the web views: serves the downloaded webapp from
    /// WebContent under %LocalAppData%\OBLAREX over HTTP on Host:Port (localhost; port 0 takes a
    /// free port when started). The webapp comes as one zip from RemoteZipUrl; webapp_meta.json
    /// beside WebContent records its size and download time.
    /// </summary>
    public class LocalWebviewServer
    {
        /// <summary>
        /// Lazy creates the single instance once, even when several threads ask at the same time.
        /// </summary>
        private static readonly Lazy<LocalWebviewServer> lazy = new Lazy<LocalWebviewServer>(() => new LocalWebviewServer());
        public static LocalWebviewServer Instance => lazy.Value;

        private static readonly string BasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLAREX");

        private static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" }, { ".htm", "text/html; charset=utf-8" },
            { ".js", "application/javascript" }, { ".mjs", "application/javascript" },
            { ".css", "text/css" }, { ".json", "application/json" }, { ".map", "application/json" },
            { ".svg", "image/svg+xml" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" }, { ".webp", "image/webp" }, { ".ico", "image/x-icon" },
            { ".woff", "font/woff" }, { ".woff2", "font/woff2" }, { ".ttf", "font/ttf" },
            { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".webmanifest", "application/manifest+json" },
            { ".txt", "text/plain; charset=utf-8" }
        };

        private readonly object _lock = new object();
        private HttpListener _listener;

        private LocalWebviewServer() { }

        public string Host { get; set; } = "localhost";
        /// <summary>
        /// Port stays 0 until StartServer picks a free port.
        /// </summary>
        public int Port { get; set; }
        public string ContentDirectory { get; set; } = Path.Combine(BasePath, "WebContent");
        public string MetaFilePath { get; set; } = Path.Combine(BasePath, "webapp_meta.json");

        /// <summary>Where the webapp zip is downloaded from; nothing is downloaded while unset.</summary>
        public string RemoteZipUrl { get; set; }

        /// <summary>
        /// This is false both before the first start and after StopServer clears the listener.
        /// </summary>
        public bool IsRunning => _listener != null && _listener.IsListening;

        /// <summary>The address the web view loads the local webapp from.</summary>
        public string BaseUrl => $"http://{Host}:{Port}/";

        public WebappMeta LoadMeta()
        {
            try
            {
                // A missing meta file gives null, the same as an unreadable one.
                if (!File.Exists(MetaFilePath)) return null;
                return JsonConvert.DeserializeObject<WebappMeta>(File.ReadAllText(MetaFilePath));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "LocalWebviewServer: meta file unreadable");
                return null;
            }
        }

        public bool IsContentAvailable()
        {
            return File.Exists(Path.Combine(ContentDirectory, "index.html"));
        }

        public void StartServer()
        {
            lock (_lock)
            {
                // A second start while the server is running does nothing.
                if (IsRunning) return;
                // The port is picked once and kept through stop and restart, so BaseUrl does not
                // change.
                if (Port == 0) Port = FindFreePort();
                var listener = new HttpListener();
                // BaseUrl ends with '/', which HttpListener requires of a prefix.
                listener.Prefixes.Add(BaseUrl);
                listener.Start();
                // The field is set only after Start succeeds. If Start throws, IsRunning stays
                // false and a later call can retry.
                _listener = listener;
                Log.Information("LocalWebviewServer: serving {Dir} at {Url}", ContentDirectory, BaseUrl);
                // The loop gets this listener rather than the field, so it ends when this listener
                // stops, even if a new one has been started since.
                _ = Task.Run(() => AcceptLoop(listener));
            }
        }

        public void StopServer()
        {
            lock (_lock)
            {
                if (_listener == null) return;
                // Errors while stopping are ignored, and the field is cleared either way, so a
                // later start begins fresh.
                try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
                _listener = null;
            }
        }

        private static int FindFreePort()
        {
            // Port 0 lets the OS choose a free loopback port. The probe is stopped so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once the listener is stopped or closed, and that ends
                    // the loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Stopped.
                    return;
                }
                // Each request runs on its own task, so a slow file does not hold up accepting new
                // requests.
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var root = Path.GetFullPath(ContentDirectory);
                // Escapes are decoded first, so escaped dots and separators are resolved as real
                // ones and then checked.
                var relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                // GetFullPath collapses ".." segments, so the check below sees the real target.
                var path = Path.GetFullPath(Path.Combine(root, relative));
                // Only files inside WebContent are served.
                if (path != root && !path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix includes the trailing separator, so a sibling folder such as
                    // WebContent2 fails the check as well.
                    response.StatusCode = 404;
                    return;
                }
                // A folder request is served its index.html.
                if (Directory.Exists(path)) path = Path.Combine(path, "index.html");
                // A route of the webapp (no file extension) gets its index page.
                if (!File.Exists(path) && string.IsNullOrEmpty(Path.GetExtension(path)))
                    path = Path.Combine(root, "index.html");
                // A missing file with an extension, such as a .js file, gets a 404 rather than the
                // index page.
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                // The whole file is read into memory before any byte is sent.
                var bytes = File.ReadAllBytes(path);
                response.StatusCode = 200;
                // An unknown extension is sent as application/octet-stream.
                response.ContentType = ContentTypes.TryGetValue(Path.GetExtension(path), out var type) ? type : "application/octet-stream";
                // The length is set for HEAD requests too, so HEAD reports the size without a
                // body.
                response.ContentLength64 = bytes.Length;
                if (context.Request.HttpMethod != "HEAD")
                    response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "LocalWebviewServer: serving {Url} failed", context.Request.Url);
                // Setting the status can throw once headers have been sent; that error is ignored.
                try { response.StatusCode = 500; } catch (Exception) { }
            }
            finally
            {
                // The response is always closed, so the client never waits on a failed request.
                try { response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>Content-Length of the remote zip from a HEAD request; null when it cannot be had.</summary>
        public async Task<long?> FetchRemoteZipSizeAsync()
        {
            if (string.IsNullOrEmpty(RemoteZipUrl)) return null;
            try
            {
                // The HEAD request gets 15 seconds; a timeout is caught below and gives null.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var request = new HttpRequestMessage(HttpMethod.Head, RemoteZipUrl))
                using (var response = await client.SendAsync(request))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    // This is null when the server sends no Content-Length.
                    return response.Content.Headers.ContentLength;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "LocalWebviewServer: HEAD {Url} failed", RemoteZipUrl);
                return null;
            }
        }

        /// <summary>
        /// Downloads the webapp zip, unpacks it in place of WebContent and writes the meta file.
        /// Progress is reported in percent when the size is known. Failures throw.
        /// </summary>
        public async Task DownloadAndExtractAsync(IProgress<int> progress = null)
        {
            if (string.IsNullOrEmpty(RemoteZipUrl))
                throw new InvalidOperationException("No webapp download address is set");

            Directory.CreateDirectory(BasePath);
            // The zip has a fixed name, and File.Create overwrites anything left from an earlier
            // attempt.
            var zipPath = Path.Combine(BasePath, "webapp_download.zip");
            long size = 0;
            // The whole download gets 10 minutes. ResponseHeadersRead streams the body instead of
            // buffering it in memory.
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var response = await client.GetAsync(RemoteZipUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws before the zip file is created.
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = File.Create(zipPath))
                {
                    // The 81,920-byte buffer is the same size Stream.CopyTo uses by default.
                    var buffer = new byte[81920];
                    int read;
                    int lastPercent = -1;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        size += read;
                        // Without a known size, percent progress is only reported as 100 at the
                        // end.
                        if (total.HasValue && total.Value > 0)
                        {
                            // For example, 40,960,000 of 81,920,000 bytes gives 50. The arithmetic
                            // is in long, so size * 100 cannot overflow. Each percent is reported
                            // once.
                            var percent = (int)(size * 100 / total.Value);
                            if (percent != lastPercent)
                            {
                                lastPercent = percent;
                                progress?.Report(percent);
                            }
                        }
                    }
                }
            }

            // Unpacking into a sibling ".new" folder keeps the old WebContent in place until the
            // unpack has succeeded.
            var extractPath = ContentDirectory + ".new";
            // ExtractToDirectory throws when a file already exists, so a folder left by a failed
            // run is removed first.
            if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);
            ZipFile.ExtractToDirectory(zipPath, extractPath);
            // This shares the lock with StartServer and StopServer. Requests already being served
            // are not held off.
            lock (_lock)
            {
                // Directory.Move needs a target that does not exist, so the old content is deleted
                // first.
                if (Directory.Exists(ContentDirectory)) Directory.Delete(ContentDirectory, true);
                Directory.Move(extractPath, ContentDirectory);
            }
            // The zip is deleted only after a successful swap; on failure it stays until the next
            // download overwrites it.
            File.Delete(zipPath);

            // ZipSize is the number of bytes actually received, not the Content-Length header.
            var meta = new WebappMeta { ZipSize = size, DownloadedAtUtc = DateTime.UtcNow };
            File.WriteAllText(MetaFilePath, JsonConvert.SerializeObject(meta));
            // 100 is reported even when the size was never known.
            progress?.Report(100);
            Log.Information("LocalWebviewServer: webapp downloaded ({Size} bytes)", size);
        }
    }
}
