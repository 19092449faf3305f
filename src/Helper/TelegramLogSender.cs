using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace solbeto.Helper
{
    /// <summary>
    /// TelegramLogSender — ส่ง log zip ไปยัง Telegram forum topic ด้วย 3-tier resilience:
    ///   1. Normal    : HTTPS POST ไปที่ api.telegram.org (Windows CA bundle, ปกติ)
    ///   2. DoH       : ถ้า Tier 1 ล่ม → ดึง IP จริงผาน Cloudflare DoH → ส่งผ่าน raw HTTPS
    ///                  เชื่อมต่อ IP โดยตรง แต่ใส่ Host ใน HTTP header + SNI เป็น api.telegram.org
    ///   3. Save+Open : ถ้าทั้ง 2 tier ล่ม → copy zip ไป Desktop/OBLAREX-LogToSend
    ///                  + เปิด Explorer ให้ user เห็น
    ///
    /// เป้าหมาย: ไม่ใช่ user ต้องรู้เรื่อง diagnostic — ระบบจะหาทางส่งให้ได้ทุกกรณี
    /// เท่าที่ PC / network นั้นพอจะทำได้
    /// </summary>
    public class TelegramSendResult
    {
        public bool   Sent        { get; set; }
        public string LocalPath   { get; set; }   // ถ้า Tier 3 — Desktop path
        public string Tier        { get; set; }   // "api" / "doh" / "local"
        public string FailureDetail { get; set; } // ข้อความ error ละเอียดของ tier ที่ fail (สำหรับ log/message)
    }

    /// <summary>
    /// Tiers run strictly in order and stop at the first success. Tier 3 runs only after tiers 1
    /// and 2 both fail.
    /// </summary>
    public static class TelegramLogSender
    {
        private const string LocalSaveFolderName = "OBLAREX-LogToSend";
        /// <summary>
        /// Tier 3 keeps only the newest 10 TO-SEND zips in the Desktop folder.
        /// </summary>
        private const int    LocalSaveKeepCount  = 10;

        /// <summary>
        /// Tier 1's timeout covers the whole HttpClient request. Tier 2's upload timeout is one
        /// shared budget across all resolved IPs.
        /// </summary>
        private static readonly TimeSpan Tier1Timeout       = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan Tier2DohTimeout    = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan Tier2UploadTimeout = TimeSpan.FromSeconds(30);

        private const string TelegramHost = "api.telegram.org";

        static TelegramLogSender()
        {
            try
            {
                // OR-ing adds TLS 1.2 without dropping protocols already enabled. Errors are
                // swallowed so the type initializer cannot fail.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// Send failures do not escape. Each tier catches its own errors, and FailureDetail joins
        /// them with " || ". If tier 3 also fails, Sent is false and Tier and LocalPath stay null.
        /// </summary>
        public static async Task<TelegramSendResult> SendResilientAsync(
            string filePath, string caption, string botToken, string chatId, string threadId, string kind)
        {
            var result   = new TelegramSendResult();
            var failures = new System.Collections.Generic.List<string>();

            var (ok1, err1) = await TrySendViaApiAsync(filePath, caption, botToken, chatId, threadId).ConfigureAwait(false);
            if (ok1) { result.Sent = true; result.Tier = "api"; return result; }
            failures.Add("[api] " + err1);

            var (ok2, err2) = await TrySendViaDohAsync(filePath, caption, botToken, chatId, threadId).ConfigureAwait(false);
            // A DoH success still reports the tier 1 error in FailureDetail.
            if (ok2) { result.Sent = true; result.Tier = "doh"; result.FailureDetail = string.Join(" || ", failures); return result; }
            failures.Add("[doh] " + err2);

            // Tier 3 — save locally + open Explorer (ไม่ throw แม้ copy ล้มเหลว)
            try
            {
                // Tier is set to "local" only after the copy succeeds.
                result.LocalPath = await SaveToLocalAsync(filePath, kind).ConfigureAwait(false);
                result.Tier      = "local";
                OpenExplorerSelect(result.LocalPath);
            }
            catch (Exception ex)
            {
                failures.Add("[local] " + FlattenException(ex));
            }

            result.FailureDetail = string.Join(" || ", failures);
            return result;
        }

        // ============================================================
        // Tier 2 — DoH bypass
        // ============================================================
        private static async Task<(bool ok, string err)> TrySendViaDohAsync(
            string filePath, string caption, string botToken, string chatId, string threadId)
        {
            // An empty list covers DoH HTTP failure, an unparsable response, or no A records
            // alike.
            var ips = await ResolveTelegramIpsViaDohAsync().ConfigureAwait(false);
            if (ips.Count == 0) return (false, "DoH returned no IPs");

            var details = new System.Collections.Generic.List<string>();
            // One token for every IP, so later IPs get whatever remains of the 30 seconds.
            using (var cts = new CancellationTokenSource(Tier2UploadTimeout))
            {
                foreach (var ip in ips)
                {
                    var (ok, err) = await SendDocumentViaRawHttpsAsync(
                        ip, TelegramHost, filePath, caption, botToken, chatId, threadId, cts.Token
                    ).ConfigureAwait(false);
                    if (ok) return (true, null);
                    details.Add(ip + ": " + err);
                    // Once the shared budget is spent, the remaining IPs are not tried.
                    if (cts.IsCancellationRequested) break;
                }
            }
            return (false, "all IPs failed: " + string.Join(" | ", details));
        }

        // ============================================================
        // Tier 1 — Normal HttpClient (Windows CA bundle)
        // ============================================================
        private static async Task<(bool ok, string err)> TrySendViaApiAsync(
            string filePath, string caption, string botToken, string chatId, string threadId)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The trailing slash is required. Without it the relative "sendDocument" would
                    // replace the token segment instead of appending to it.
                    client.BaseAddress = new Uri("https://api.telegram.org/bot" + botToken + "/");
                    client.Timeout     = Tier1Timeout;

                    using (var form = new MultipartFormDataContent())
                    using (var fs   = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        form.Add(new StringContent(chatId), "chat_id");
                        // Blank or whitespace-only caption and thread id are left out of the form;
                        // chat_id is always sent.
                        if (!string.IsNullOrWhiteSpace(caption))   form.Add(new StringContent(caption),  "caption");
                        if (!string.IsNullOrWhiteSpace(threadId))  form.Add(new StringContent(threadId), "message_thread_id");

                        using (var sc = new StreamContent(fs))
                        {
                            sc.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                            form.Add(sc, "document", Path.GetFileName(filePath));

                            using (var resp = await client.PostAsync("sendDocument", form).ConfigureAwait(false))
                            {
                                // The body is read before the status check so failures can quote
                                // up to 200 characters of it.
                                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (resp.IsSuccessStatusCode) return (true, null);
                                return (false, string.Format("HTTP {0}: {1}", (int)resp.StatusCode, Truncate(body, 200)));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, FlattenException(ex));
            }
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // For example, a 250-character body becomes its first 200 characters plus "...".
            return s.Length > max ? s.Substring(0, max) + "..." : s;
        }

        // ============================================================
        // Raw HTTPS — bypass DNS+Internet-status ทั้งหมด ผ่าน DoH-resolved IP
        // ============================================================

        /// <summary>
        /// สร้างส่วนหัวของ multipart body เอง สำหรับส่งผ่าน raw HTTPS
        /// </summary>
        private static byte[] BuildMultipartPreamble(string boundary, string chatId,
                                                      string caption, string threadId, string fileName)
        {
            var sb = new StringBuilder();
            // Only null or empty values are skipped here. A whitespace-only caption or thread id
            // is still sent on this path, unlike tier 1.
            void AddField(string name, string value)
            {
                if (string.IsNullOrEmpty(value)) return;
                sb.Append("--").Append(boundary).Append("\r\n");
                sb.Append("Content-Disposition: form-data; name=\"").Append(name).Append("\"\r\n\r\n");
                sb.Append(value).Append("\r\n");
            }

            AddField("chat_id", chatId);
            AddField("caption", caption);
            AddField("message_thread_id", threadId);

            // The document part must come last. The caller streams the raw file bytes straight
            // after this header, then writes the closing boundary.
            sb.Append("--").Append(boundary).Append("\r\n");
            sb.Append("Content-Disposition: form-data; name=\"document\"; filename=\"").Append(fileName).Append("\"\r\n");
            sb.Append("Content-Type: application/zip\r\n\r\n");

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static byte[] BuildMultipartClosing(string boundary)
        {
            // The leading CRLF ends the file content before the final boundary line.
            return Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
        }

        private static async Task<(bool ok, string err)> SendDocumentViaRawHttpsAsync(
            string ip, string sni, string filePath,
            string caption, string botToken, string chatId, string threadId,
            CancellationToken ct)
        {
            try
            {
                // 1. TCP เชื่อม port 443 — timeout 30s
                using (var tcp = new TcpClient())
                {
                    var connectTask  = tcp.ConnectAsync(ip, 443);
                    // If ct is already cancelled, the delay completes first and the result is
                    // reported as a connect timeout.
                    var timeoutTask  = Task.Delay(Tier2UploadTimeout, ct);
                    var winner       = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
                    if (winner == timeoutTask)
                        return (false, "connect timeout to " + ip + ":443");
                    // Awaiting the finished connect task rethrows a connect error into the catch
                    // below.
                    await connectTask.ConfigureAwait(false);

                    using (var net = tcp.GetStream())
                    using (var ssl = new SslStream(net, leaveInnerStreamOpen: false))
                    {
                        // 2. SSL — target=Telegram IP แต่ SNI=api.telegram.org + validate ชื่อ target
                        ssl.ReadTimeout  = (int)Tier2UploadTimeout.TotalMilliseconds;
                        ssl.WriteTimeout = (int)Tier2UploadTimeout.TotalMilliseconds;
                        // Both SNI and certificate name validation use the host name rather than
                        // the IP, so the server's certificate for api.telegram.org is matched.
                        // Only TLS 1.2 is offered, without client certificates or a revocation
                        // check.
                        await ssl.AuthenticateAsClientAsync(
                            sni,
                            null,
                            SslProtocols.Tls12,
                            checkCertificateRevocation: false
                        ).ConfigureAwait(false);

                        // 3. multipart
                        var boundary = "----OblarexBoundary" + Guid.NewGuid().ToString("N");
                        var fileName = Path.GetFileName(filePath);
                        var preamble = BuildMultipartPreamble(boundary, chatId, caption, threadId, fileName);
                        var closing  = BuildMultipartClosing(boundary);
                        var fileLen  = new FileInfo(filePath).Length;
                        // Content-Length must equal exactly the preamble, file and closing bytes.
                        // The file size is read here, so the file must not change before it is
                        // streamed.
                        var contentLength = preamble.Length + fileLen + closing.Length;

                        // 4. HTTP request line + headers
                        var reqHead = "POST /bot" + botToken + "/sendDocument HTTP/1.1\r\n"
                                    + "Host: " + sni + "\r\n"
                                    + "User-Agent: OBLAREX-Windows-LogSender/1.0\r\n"
                                    + "Accept: */*\r\n"
                                    + "Content-Type: multipart/form-data; boundary=" + boundary + "\r\n"
                                    + string.Format("Content-Length: {0}\r\n", contentLength)
                                    + "Connection: close\r\n\r\n";
                        var headBytes = Encoding.ASCII.GetBytes(reqHead);
                        await ssl.WriteAsync(headBytes, 0, headBytes.Length, ct).ConfigureAwait(false);
                        await ssl.WriteAsync(preamble, 0, preamble.Length, ct).ConfigureAwait(false);

                        // 5. stream file
                        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            var buf = new byte[81920];
                            int r;
                            while ((r = await fs.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                            {
                                await ssl.WriteAsync(buf, 0, r, ct).ConfigureAwait(false);
                            }
                        }
                        await ssl.WriteAsync(closing, 0, closing.Length, ct).ConfigureAwait(false);
                        await ssl.FlushAsync(ct).ConfigureAwait(false);

                        // 6. อ่าน response — wait จน EOF หรือ 64KB (พอ status line)
                        using (var ms = new MemoryStream())
                        {
                            var buf = new byte[8192];
                            int r;
                            while ((r = await ssl.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                            {
                                ms.Write(buf, 0, r);
                                // Reading stops past 64 KB; only the status line is inspected.
                                if (ms.Length > 64*1024) break;
                            }
                            var raw = Encoding.UTF8.GetString(ms.ToArray());
                            // status line แรก
                            var nl = raw.IndexOf("\r\n", StringComparison.Ordinal);
                            var statusLine = nl > 0 ? raw.Substring(0, nl) : raw;
                            // For example, "HTTP/1.1 200 OK" contains " 200 ". Any other status
                            // counts as failure.
                            if (statusLine.IndexOf(" 200 ", StringComparison.Ordinal) > 0)
                                return (true, null);
                            return (false, "raw HTTPS resp: " + Truncate(statusLine, 100));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation and TLS errors both end up here as a failed attempt with the
                // exception chain.
                return (false, FlattenException(ex));
            }
        }

        // ============================================================
        // DoH — Cloudflare JSON endpoint
        // ============================================================
        private static async Task<System.Collections.Generic.List<string>> ResolveTelegramIpsViaDohAsync()
        {
            var ips = new System.Collections.Generic.List<string>();
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = Tier2DohTimeout;
                    // The resolver is addressed by IP, so reaching it needs no system DNS. Only A
                    // records are requested.
                    var url = "https://1.1.1.1/dns-query?name=api.telegram.org&type=A";
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-json"));

                    using (var resp = await client.SendAsync(req).ConfigureAwait(false))
                    {
                        // A non-success status returns the empty list. Network and JSON errors are
                        // swallowed by the outer catch with the same result.
                        if (!resp.IsSuccessStatusCode) return ips;
                        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var json = JObject.Parse(body);
                        var ans  = json["Answer"] as JArray;
                        if (ans == null) return ips;
                        foreach (var a in ans)
                        {
                            // type 1 = A (IPv4)
                            var t = a.Value<int>("type");
                            var d = a.Value<string>("data");
                            if (t == 1 && !string.IsNullOrWhiteSpace(d))
                                ips.Add(d);
                        }
                    }
                }
            }
            catch { }
            return ips;
        }

        // ============================================================
        // Tier 3 — save locally + Explorer
        // ============================================================
        /// <summary>
        /// Copy zip ไปที่ Desktop\OBLAREX-LogToSend\ + ลบของเก่าเกิน keep N รายการ
        /// </summary>
        private static async Task<string> SaveToLocalAsync(string srcZipPath, string kind)
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var folder  = Path.Combine(desktop, LocalSaveFolderName);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            // Names have one-second resolution, local time. Two saves of the same kind in one
            // second overwrite each other because the copy allows overwrite.
            var stamp     = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var fileName  = "TO-SEND-" + stamp + "-" + kind + ".zip";
            var dstPath   = Path.Combine(folder, fileName);

            // The copy runs on the thread pool so the caller is not blocked on disk I/O.
            await Task.Run(() => File.Copy(srcZipPath, dstPath, overwrite: true)).ConfigureAwait(false);

            // cleanup — keep ล่าสุด N
            try
            {
                var dirs = new DirectoryInfo(folder);
                // Newest by last write time are kept, including the file just copied. Each delete
                // failure is ignored on its own.
                var files = dirs.GetFiles("TO-SEND-*.zip")
                                .OrderByDescending(f => f.LastWriteTimeUtc)
                                .Skip(LocalSaveKeepCount)
                                .ToList();
                foreach (var f in files) { try { f.Delete(); } catch { } }
            }
            catch { /* cleanup ไม่สำคัญ */ }

            return dstPath;
        }

        private static void OpenExplorerSelect(string filePath)
        {
            try
            {
                // "/select," opens the folder with the file highlighted. The quotes keep paths
                // containing spaces intact.
                System.Diagnostics.Process.Start(
                    "explorer.exe",
                    "/select,\"" + filePath + "\""
                );
            }
            catch { /* ถ้า open ล้มเหลว ก็ไม่ขัดกระบวนการหลัก */ }
        }

        /// <summary>
        /// Walks outer to inner, e.g. "[HttpRequestException] msg -&gt; [WebException] msg".
        /// Returns an empty string for null.
        /// </summary>
        internal static string FlattenException(Exception ex)
        {
            if (ex == null) return "";
            var sb = new StringBuilder();
            var cur = ex;
            while (cur != null)
            {
                if (sb.Length > 0) sb.Append(" -> ");
                sb.Append("[").Append(cur.GetType().Name).Append("] ").Append(cur.Message);
                cur = cur.InnerException;
            }
            return sb.ToString();
        }
    }
}
