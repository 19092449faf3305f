/*
 * Sends shop notifications to LINE, Telegram, Discord and generic webhooks, renders WPF elements
 * to JPEG images, and formats currency, promotion days, printer styles, staff permission lists and
 * pause-sale numbers for the rest of the app. SendNotify and SendNotifyWithImage route a message
 * by service name to one sender. Each sender builds its own HttpClient, adds a shop-and-version
 * footer when a shop name is given, and posts once. NotifyTelegramWithFile returns a Task and
 * rethrows; the other senders declared below are async void and swallow every exception, so
 * callers never see a result. The capture methods share RenderUIElement, and the currency helpers
 * all read the shared ShopCurrency.
 */
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.ViewModels;
using Prism.Events;
using Realms;
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static QRCoder.PayloadGenerator;

namespace solbeto.Helper
{
    public sealed partial class Utility
    {
        private string GetStatCountString()
        {
            // Starts with a fresh model so the reflection loop below always has an object to read,
            // even when nothing is stored.
            StatCountModel statCounts = new StatCountModel();
            try
            {
                // An empty or null setting keeps the default-constructed counts instead of
                // attempting to deserialize.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.StatCounts))
                {
                    statCounts = JsonConvert.DeserializeObject<StatCountModel>(Properties.Settings.Default.StatCounts);
                }
            }
            catch (Exception)
            {
                // Malformed JSON in the setting falls back to default counts, so the stats line is
                // still produced rather than failing.
                statCounts = new StatCountModel();
            }
            // The two leading newlines separate the stats block from whatever text it is appended
            // to.
            string statCountString = $"\n\n[Stats]";
            // Reflection over every public property means a new counter on StatCountModel shows up
            // here without changing this method.
            foreach (PropertyInfo property in typeof(StatCountModel).GetProperties())
            {
                string propertyName = property.Name;
                object propertyValue = property.GetValue(statCounts);
                // Each pair is written as " Name:Value," so the result ends with a trailing comma,
                // e.g. "[Stats] A:1, B:2,".
                statCountString += $" {propertyName}:{propertyValue},";
            }
            return statCountString;
        }

        public async void NotifyLineOfficial(string msg, string token, string shopName = "", string threadId = "")
        {
            try
            {
                // A blank token is treated as "not configured" and the method returns silently
                // without sending.
                if (string.IsNullOrWhiteSpace(token)) return;

                var hasWebhook = token.Contains("webhooks");
                using (var client = new HttpClient())
                {
                    // The token is expected as "accessToken recipientId" separated by a space; a
                    // token without a space makes the second index throw, which the empty catch
                    // absorbs, so nothing is sent.
                    string accessToken = token.Split(' ')[0];
                    string id = token.Split(' ')[1];

                    // The trailing slash matters: the relative path "push" is appended to it,
                    // giving the push endpoint.
                    client.BaseAddress = new Uri("https://api.line.me/v2/bot/message/");
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    client.Timeout = TimeSpan.FromSeconds(20);

                    // The dashed separator and the shop/version footer are added only when a shop
                    // name is given; otherwise the raw message is sent.
                    var newMsg = !string.IsNullOrWhiteSpace(shopName) ? $"{"--------------------------------------" + "\n" + msg + "\n\nร้าน " + shopName + "\nจาก OBLAREX-Windows v" + Version}" : msg;

                    // Serialized as JSON {to, messages:[{type:"text", text}]}, a single text
                    // message to the recipient taken from the token.
                    var content = new { to = id, messages = new[] { new { type = "text", text = newMsg } } };

                    using (var response = await client.PostAsJsonAsync("push", content))
                    using (HttpContent responseContent = response.Content)
                    {
                        // The response body is read but not inspected, so API errors are
                        // indistinguishable from success to the caller.
                        string result = await responseContent.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public async void NotifyTelegramWithImage(string msg, byte[] ImageData, string token, string shopName = "", string threadId = "")
        {
            try
            {
                // A blank token returns without sending; the method is async void, so callers
                // cannot await or observe the outcome.
                if (string.IsNullOrWhiteSpace(token)) return;

                // Same "accessToken chatId" token format as the other senders; the bot token
                // becomes part of the URL path, not a header.
                string accessToken = token.Split(' ')[0];
                string id = token.Split(' ')[1];

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri("https://api.telegram.org/bot" + accessToken + "/");
                    client.Timeout = TimeSpan.FromSeconds(20);

                    // Unlike the text-only senders, no dashed separator is added; the footer is
                    // appended only when a shop name is present.
                    var newMsg = !string.IsNullOrWhiteSpace(shopName) ? $"{msg + "\n\nร้าน " + shopName + "\nจาก OBLAREX-Windows v" + Version}" : msg;

                    using (var form = new MultipartFormDataContent())
                    {
                        // Multipart fields follow the Telegram sendPhoto form: chat_id and caption
                        // as strings, photo as a JPEG file part.
                        form.Add(new StringContent(id), "chat_id");
                        form.Add(new StringContent(newMsg), "caption");

                        using (var imageContent = new ByteArrayContent(ImageData))
                        {
                            imageContent.Headers.ContentType = MediaTypeHeaderValue.Parse("image/jpeg");
                            form.Add(imageContent, "photo", "image.jpg");

                            // The thread id is added only when non-blank, so messages go to the
                            // chat's default thread unless a topic is given.
                            if (!string.IsNullOrWhiteSpace(threadId))
                            {
                                form.Add(new StringContent(threadId), "message_thread_id");
                            }

                            using (var response = await client.PostAsync("sendPhoto", form))
                            using (HttpContent content = response.Content)
                            {
                                string result = await content.ReadAsStringAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /**
         * ยิง file ขึ้น Telegram
         * ไม่ swallow error เพื่อให้ caller (เช่น ManualCloudSyncDialog) แสดงสาเหตุ failure จริงๆ
         * ได้ (network timeout, file too big, 429 rate limit ฯลฯ) แทนที่จะเห็น "สำเร็จ" ลวงๆ
         */
        public async Task NotifyTelegramWithFile(string msg, string filePath, string token, string shopName = "", string threadId = "")
        {
            try
            {
                // Unlike the async void senders, a blank token raises an exception so the awaiting
                // caller learns the upload never happened.
                if (string.IsNullOrWhiteSpace(token)) throw new ArgumentNullException(nameof(token));

                string accessToken = token.Split(' ')[0];
                // A token missing its space-separated chat id throws here, and the catch below
                // rethrows it to the caller.
                string chatId = token.Split(' ')[1];

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri("https://api.telegram.org/bot" + accessToken + "/");

                    /**
                     * Dynamic timeout: 90s เดิมโอเคสำหรับ metadata.zip 100KB แต่ชนเพดานที่ upload
                     * รูป bill >10MB บนเน็ตบ้านช้าๆ — ขยาย 300s ให้ file ใหญ่ ส่วน small file คงที่
                     * 90s เพื่อ detect stuck upload เร็ว (ไม่ค้าง UI ลอย loading นาน)
                     */
                    long fileSize = new FileInfo(filePath).Length;
                    // 10L forces long arithmetic; for example a 12 MB file is 12,582,912 bytes,
                    // above 10,485,760, so it gets 300 s, while a file of exactly 10 MB keeps 90
                    // s.
                    int timeoutSeconds = fileSize > 10L * 1024 * 1024 ? 300 : 90;
                    client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

                    var newMsg = !string.IsNullOrWhiteSpace(shopName) ? $"{msg + "\n\nร้าน " + shopName + "\nจาก OBLAREX-Windows v" + Version}" : msg;

                    using (var form = new MultipartFormDataContent())
                    {
                        // Opening the file before building the form means a missing or locked file
                        // fails before any network call; the stream is sent as-is rather than
                        // loaded into memory.
                        using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            form.Add(new StringContent(chatId), "chat_id");
                            form.Add(new StringContent(newMsg), "caption");

                            using (var fileContent = new StreamContent(fileStream))
                            {
                                // The part is always labelled application/zip regardless of the
                                // file's real extension; the original file name is kept as the
                                // document name.
                                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                                form.Add(fileContent, "document", Path.GetFileName(filePath));

                                if (!string.IsNullOrWhiteSpace(threadId))
                                {
                                    form.Add(new StringContent(threadId), "message_thread_id");
                                }

                                using (var response = await client.PostAsync("sendDocument", form))
                                using (HttpContent content = response.Content)
                                {
                                    string result = await content.ReadAsStringAsync();
                                    // A non-success status becomes an exception carrying the
                                    // numeric code and the response body, so a rejected upload is
                                    // not reported as success.
                                    if (!response.IsSuccessStatusCode)
                                    {
                                        throw new Exception($"Telegram API error {(int)response.StatusCode}: {result}");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace while passing every failure,
                // including timeouts, up to the caller.
                throw;
            }
        }

        public async void NotifyDiscord(string msg, string token, string shopName = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token)) return;

                // A token containing "webhooks" is treated as a full webhook URL; otherwise it
                // must be "botToken channelId".
                var hasWebhook = token.Contains("webhooks");
                using (var client = new HttpClient())
                {
                    if (hasWebhook)
                    {
                        // For a webhook the whole token is the target URL, and posting to an empty
                        // relative path sends to that URL itself.
                        client.BaseAddress = new Uri(token);
                    }
                    else
                    {
                        string accessToken = token.Split(' ')[0];
                        string channel = token.Split(' ')[1];

                        // The trailing slash lets the relative "messages" path resolve under the
                        // channel, e.g. channels/123/ plus messages gives channels/123/messages.
                        client.BaseAddress = new Uri("https://discord.com/api/v9/channels/" + channel + "/");
                        // The bot path uses the "Bot" authorization scheme; webhook posts carry no
                        // authorization header.
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bot", accessToken);
                    }

                    client.Timeout = TimeSpan.FromSeconds(20);

                    var newMsg = !string.IsNullOrWhiteSpace(shopName) ? $"{"--------------------------------------" + "\n" + msg + "\n\nร้าน " + shopName + "\nจาก OBLAREX-Windows v" + Version}" : msg;

                    // Both webhook and bot endpoints accept the same JSON body with a single
                    // content field.
                    var content = new { content = newMsg };

                    using (var response = await client.PostAsJsonAsync($"{(hasWebhook ? "" : "messages")}", content))
                    using (HttpContent responseContent = response.Content)
                    {
                        string result = await responseContent.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public async void NotifyDiscordWithImage(string msg, byte[] ImageData, string token, string shopName = "", string channelId = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token)) return;

                // Same two token forms as NotifyDiscord: a webhook URL, or "botToken channelId"
                // for the channel messages endpoint.
                var hasWebhook = token.Contains("webhooks");
                using (var client = new HttpClient())
                {
                    if (hasWebhook)
                    {
                        client.BaseAddress = new Uri(token);
                    }
                    else
                    {
                        string accessToken = token.Split(' ')[0];
                        string channel = token.Split(' ')[1];

                        client.BaseAddress = new Uri("https://discord.com/api/v9/channels/" + channel + "/");
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bot", accessToken);
                    }

                    client.Timeout = TimeSpan.FromSeconds(20);

                    var newMsg = !string.IsNullOrWhiteSpace(shopName) ? $"{msg + "\n\nร้าน " + shopName + "\nจาก OBLAREX-Windows v" + Version}" : msg;

                    using (var form = new MultipartFormDataContent())
                    {
                        // The text goes in a multipart "content" field and the image in a "file"
                        // part, so one request carries both.
                        form.Add(new StringContent(newMsg), "content");

                        using (var imageContent = new ByteArrayContent(ImageData))
                        {
                            imageContent.Headers.ContentType = MediaTypeHeaderValue.Parse("image/jpeg");
                            form.Add(imageContent, "file", "image.jpg");

                            using (var response = await client.PostAsync($"{(hasWebhook ? "" : "messages")}", form))
                            using (HttpContent content = response.Content)
                            {
                                string result = await content.ReadAsStringAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        private async void NotifyWebhook(string msg, string webhook, string shopName)
        {
            try
            {
                // A blank URL returns silently; a malformed URL throws in the Uri constructor and
                // is swallowed by the catch.
                if (string.IsNullOrWhiteSpace(webhook)) return;

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(webhook);
                    client.Timeout = TimeSpan.FromSeconds(20);

                    var newMsg = !string.IsNullOrWhiteSpace(shopName) ? $"{"--------------------------------------" + "\n" + msg + "\n\nร้าน " + shopName + "\nจาก OBLAREX-Windows v" + Version}" : msg;

                    // Posts JSON with a single content field, the same body shape used for Discord
                    // webhooks.
                    var content = new { content = newMsg };

                    using (var response = await client.PostAsJsonAsync("", content))
                    using (HttpContent responseContent = response.Content)
                    {
                        string result = await responseContent.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public async void NotifyWebhookWithImage(string msg, byte[] ImageData, string webhook, string shopName = "", string channelId = "")
        {
            try
            {
                // Same silent return on a blank URL as NotifyWebhook; failures are swallowed, so
                // the caller gets no signal.
                if (string.IsNullOrWhiteSpace(webhook)) return;

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(webhook);
                    client.Timeout = TimeSpan.FromSeconds(20);

                    var newMsg = !string.IsNullOrWhiteSpace(shopName) ? $"{msg + "\n\nร้าน " + shopName + "\nจาก OBLAREX-Windows v" + Version}" : msg;

                    using (var form = new MultipartFormDataContent())
                    {
                        // The multipart layout (content field plus a file part named image.jpg)
                        // matches the one used for Discord images.
                        form.Add(new StringContent(newMsg), "content");

                        using (var imageContent = new ByteArrayContent(ImageData))
                        {
                            imageContent.Headers.ContentType = MediaTypeHeaderValue.Parse("image/jpeg");
                            form.Add(imageContent, "file", "image.jpg");

                            using (var response = await client.PostAsync("", form))
                            using (HttpContent content = response.Content)
                            {
                                string result = await content.ReadAsStringAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public async void NotifyLine(string msg, string token, string shopName)
        {
            try
            {
                // Here the whole token is the bearer credential; it is not split on a space as the
                // other senders do.
                if (string.IsNullOrWhiteSpace(token)) return;

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri("https://notify-api.line.me/api/");
                    client.DefaultRequestHeaders.Accept.Clear();
                    // The header is added as a raw string, so the token value is sent exactly as
                    // stored after "Bearer ".
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                    client.Timeout = TimeSpan.FromSeconds(20);

                    var content = new MultipartFormDataContent();
                    // Unlike the other senders, the shop and version footer is always appended,
                    // even when the shop name is empty, and is joined by a single newline.
                    var messageContent = new ByteArrayContent(Encoding.UTF8.GetBytes($"{msg + "\nร้าน " + shopName + "\nจาก OBLAREX-Windows v" + Version}"));
                    content.Add(messageContent, "message");

                    using (var response = await client.PostAsync("notify", content))
                    using (HttpContent responseContent = response.Content)
                    {
                        string result = await responseContent.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public async void NotifyLineWithImage(string msg, byte[] imageData, string token, string shopName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token)) return;

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri("https://notify-api.line.me/api/");
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                    client.Timeout = TimeSpan.FromSeconds(20);

                    // The image part uses the imageFile field name and the text uses message, both
                    // in one multipart request.
                    var content = new MultipartFormDataContent();
                    var imgContent = new ByteArrayContent(imageData);
                    var messageContent = new ByteArrayContent(Encoding.UTF8.GetBytes($"{msg + "\nร้าน " + shopName + "\nจาก OBLAREX-Windows v" + Version}"));
                    imgContent.Headers.ContentType = MediaTypeHeaderValue.Parse("image/jpeg");
                    content.Add(imgContent, "imageFile", "image.jpg");
                    content.Add(messageContent, "message");

                    using (var response = await client.PostAsync("notify", content))
                    using (HttpContent responseContent = response.Content)
                    {
                        string result = await responseContent.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public void SendNotify(string notificationName, string msg, string token, string shopName)
        {
            // An unrecognised service name matches no case and sends nothing. The called senders
            // are async void, so this returns before any request finishes.
            switch (notificationName)
            {
                case "DISCORD":
                    NotifyDiscord(msg, token, shopName);
                    break;
                case "TELEGRAM":
                    NotifyTelegram(msg, token, shopName, "");
                    break;
                case "WEBHOOK":
                    NotifyWebhook(msg, token, shopName);
                    break;
                case "LINE_OFFICIAL":
                    NotifyLineOfficial(msg, token, shopName);
                    break;
            }
        }

        public void SendNotifyWithImage(string notificationName, string msg, byte[] imageData, string token, string shopName)
        {
            switch (notificationName)
            {
                case "DISCORD":
                    NotifyDiscordWithImage(msg, imageData, token, shopName);
                    break;
                case "TELEGRAM":
                    NotifyTelegramWithImage(msg, imageData, token, shopName);
                    break;
                case "WEBHOOK":
                    NotifyWebhookWithImage(msg, imageData, token, shopName);
                    break;
                case "LINE_OFFICIAL":
                    // The LINE official account path has no image sender here, so only the text is
                    // pushed and the image bytes are dropped.
                    NotifyLineOfficial(msg, token, shopName);
                    break;
            }
        }

        /**
         * [B3] XPS-safe element → BitmapSource
         *
         * - Tall element (>4 K logical): tiled VisualBrush( 4 K per tick ) to dodge the
         *   "RenderTargetBitmap pixel height >32 K" crash. Each tile is released as soon as
         *   pixels are copied out, so peak working-set per tile stays bounded.
         */
        private BitmapSource RenderUIElement(FrameworkElement element)
        {
            // Measuring with unbounded size lets the element take its natural size, and Arrange
            // then fills ActualWidth and ActualHeight, which are zero until layout has run.
            element.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            element.Arrange(new Rect(element.DesiredSize));

            // Casting truncates fractional sizes, so a 300.7-pixel-wide element renders 300 pixels
            // wide at 96 DPI.
            int w = (int)element.ActualWidth;
            int h = (int)element.ActualHeight;

            if (h > SAFE_RTB_HEIGHT && w > 0)
            {
                // tiled render — VisualBrush slices without the RTB hitting its 32 K pixel cap
                return RenderTallElementTiled(element, w, h);
            }
            else
            {
                // At 96 DPI one device-independent unit equals one pixel, so the bitmap matches
                // the measured size exactly.
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(element);
                return rtb;
            }
        }

        private static BitmapSource RenderTallElementTiled(FrameworkElement element, int width, int height)
        {
            // Pbgra32 uses 4 bytes per pixel, so one row is width * 4 bytes; both the tile copy
            // and the final write use this stride.
            int stride = width * 4;
            // The full-height target is a WriteableBitmap, which is not subject to the
            // render-target height limit that forces tiling.
            var fullBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);

            int y = 0;
            while (y < height)
            {
                // The last tile takes whatever height remains; for example with a cap of 4000 and
                // a height of 10000, tiles are 4000, 4000 and 2000 pixels.
                int tileH = Math.Min(SAFE_RTB_HEIGHT, height - y);

                // VisualBrush lets us render just the [y..y+tileH) slice of the element.
                // Viewbox is in element-local coords so this stays accurate regardless of scroll state.
                var brush = new VisualBrush(element)
                {
                    Stretch = Stretch.Fill,
                    TileMode = TileMode.None,
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, y, width, tileH),
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, width, tileH)
                };

                // The brush is drawn into a DrawingVisual so the slice can be rendered on its own
                // at the tile's origin.
                var dv = new DrawingVisual();
                using (var ctx = dv.RenderOpen())
                {
                    ctx.DrawRectangle(brush, null, new Rect(0, 0, width, tileH));
                }

                // Render this slice into its own (capped) RTB.
                var tileRtb = new RenderTargetBitmap(width, tileH, 96, 96, PixelFormats.Pbgra32);
                tileRtb.Render(dv);

                var tilePixels = new byte[stride * tileH];
                // Copying the tile's pixels out and writing them at offset y stitches the slices
                // in order into the full bitmap.
                tileRtb.CopyPixels(tilePixels, stride, 0);
                fullBitmap.WritePixels(new Int32Rect(0, y, width, tileH), tilePixels, stride, 0);

                y += tileH;
            }

            // Freezing makes the finished bitmap read-only and usable from other threads.
            fullBitmap.Freeze();
            return fullBitmap;
        }

        public System.Drawing.Bitmap CaptureElementToBitmap(FrameworkElement element)
        {
            // Rendering happens outside the try, so a render failure leaves nothing for the
            // finally block to clear.
            BitmapSource bitmap = RenderUIElement(element);

            try
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                using (MemoryStream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    using (System.Drawing.Bitmap streamBitmap = new System.Drawing.Bitmap(stream))
                    {
                        // GDI+ needs the source stream to stay open while a stream-backed Bitmap
                        // lives, so a copy is returned before the MemoryStream is disposed.
                        return new System.Drawing.Bitmap(streamBitmap);
                    }
                }
            }
            finally
            {
                (bitmap as RenderTargetBitmap)?.Clear();
            }
        }

        public byte[] CaptureElementToByteArray(FrameworkElement element)
        {
            // The element is flattened to a JPEG in memory; the returned bytes are what the image
            // senders above post.
            BitmapSource bitmap = RenderUIElement(element);

            try
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                using (MemoryStream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    // ToArray returns a copy of the written bytes, so the result stays valid after
                    // the stream is disposed.
                    return stream.ToArray();
                }
            }
            finally
            {
                (bitmap as RenderTargetBitmap)?.Clear();
            }
        }

        public string CaptureElementToJpgFile(FrameworkElement element, string filename, bool openExplorer = true, string subFolder = null)
        {
            BitmapSource bitmap = RenderUIElement(element);

            try
            {
                JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                // Personal resolves to the user's Documents folder; an optional subfolder is
                // created under it if missing.
                string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string targetFolder = string.IsNullOrEmpty(subFolder) ? baseFolder : Path.Combine(baseFolder, subFolder);

                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                // FileMode.Create below overwrites any existing file with the same name.
                string filePath = Path.Combine(targetFolder, $"{filename}.jpg");

                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }

                if (openExplorer)
                {
                    // The /select switch opens Explorer with the saved file highlighted.
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        Arguments = "/select,\"" + filePath + "\"",
                        FileName = "explorer.exe"
                    };
                    System.Diagnostics.Process.Start(startInfo);
                }

                // The path is returned whether or not Explorer was opened.
                return filePath;
            }
            finally
            {
                (bitmap as RenderTargetBitmap)?.Clear();
            }
        }

        public String GetPrinterStyle(int printerType, int printWidth)
        {
            // Printer types 0 and 3 share the Thermal styles and every other type uses the
            // AllDevice styles; a non-zero width selects 80, zero selects 58.
            if (printerType == 0 || printerType == 3)
            {
                if(printWidth != 0)
                {
                    return "Thermal80";
                }
                return "Thermal58";
            }
            else
            {
                if (printWidth != 0)
                {
                    return "AllDevice80";
                }
                return "AllDevice58";
            }
        }

        public String GetPromotionDaysActive(DayActive dayActive)
        {
            // A promotion with no day settings is shown as active every day.
            if(dayActive == null)
            {
                return "ทุกวัน";
            }

            List<string> arrResult = new List<string>();
            foreach (PropertyInfo day in dayActive.GetType().GetProperties())
            {
                // These two property names are excluded by name; every other property is a
                // candidate day flag.
                if(!day.Name.Equals("DynamicApi") && !day.Name.Equals("IsValid"))
                {
                    object value = day.GetValue(dayActive, null);
                    // Only boolean properties set to true contribute, so non-bool properties are
                    // ignored.
                    if (value is bool && (bool)value)
                    {
                        var dayTypeStr = GetNameOfDays(day.Name);
                        if (!String.IsNullOrWhiteSpace(dayTypeStr))
                        {
                            arrResult.Add(dayTypeStr);
                        }
                    }
                }
            }
            // All seven days selected collapses to the every-day label; fewer are joined with ", "
            // in reflection order, and none yields an empty string.
            if (arrResult.Count != 7)
            {
                return String.Join(", ", arrResult);
            }
            return "ทุกวัน";
        }

        public String GetNameOfDays(String key)
        {
            switch (key)
            {
                case "mon":
                    return "จันทร์";
                case "tue":
                    return "อังคาร";
                case "wed":
                    return "พุธ";
                case "thu":
                    return "พฤหัสบดี";
                case "fri":
                    return "ศุกร์";
                case "sat":
                    return "เสาร์";
                // Any key other than the six listed, including unexpected ones, maps to Sunday.
                default:
                    return "อาทิตย์";
            }
        }

        public bool isPrefix(ShopCurrency currency)
        {
            // The comparison is exact and case-sensitive, so only "prefix" puts the symbol before
            // the amount.
            return currency.symbol_position.Equals("prefix");
        }

        public String position(double value)
        {
            // The symbol is always separated from the amount by one space, before or after
            // depending on position.
            if (isPrefix(ShopCurrency))
            {
                return ShopCurrency.symbol + " " + ConvertCurrency(value, false);
            }
            else
            {
                return ConvertCurrency(value, false) + " " + ShopCurrency.symbol;
            }
        }

        public String checkPlural(double value)
        {
            // Only amounts above 1 use the plural name, so 1, 0 and negative amounts take the
            // singular, e.g. 2 gives name_plural and 1 gives name.
            if (value > 1)
            {
                return ConvertCurrency(value, false) + " " + ShopCurrency.name_plural;
            }
            else
            {
                return ConvertCurrency(value, false) + " " + ShopCurrency.name;
            }
        }

        public String native(double value)
        {
            // Only THB uses the native currency name; every other code falls back to the singular
            // or plural English-style name.
            if (ShopCurrency.code.Equals("THB"))
            {
                return ConvertCurrency(value, false) + " " + ShopCurrency.name_native;
            }
            else
            {
                return checkPlural(value);
            }
        }

        public String DisplayExactCurrency(double value, int decimals)
        {
            try
            {
                // With no shop currency, or when the check reports that shop decimals would not
                // cut the value, the normal display is used instead of the exact format.
                if (ShopCurrency == null || !RefundChannelBuilder.IsCutByShopDecimals(value, ShopCurrency.decimal_places, decimals))
                {
                    return DisplayCurrencyType(value);
                }
                // Builds a fixed pattern with exactly the requested decimals, e.g. decimals 3
                // gives "#,##0.000", so 1234.5678 formats as "1,234.568".
                var format = "#,##0." + new string('0', decimals);
                var exactFormatedValue = value.ToString(format);
                return isPrefix(ShopCurrency) ? $"{ShopCurrency.symbol} {exactFormatedValue}" : $"{exactFormatedValue} {ShopCurrency.symbol}";
            }
            catch (Exception)
            {
                // Any exception falls back to the same two-decimal number format used when no
                // currency is set.
                return string.Format("{0:N2}", value);
            }
        }

        public String DisplayCurrencyType(double value, DisplayCurrencyType display = Model.Enum.DisplayCurrencyType.symbol)
        {
            try
            {
                // Without a shop currency the amount is shown as a plain two-decimal number with
                // no symbol.
                if (ShopCurrency == null)
                {
                    return string.Format("{0:N2}", value);
                }
                switch (display)
                {
                    case Model.Enum.DisplayCurrencyType.code:
                        return ConvertCurrency(value, false) + " " + ShopCurrency.code;
                    case Model.Enum.DisplayCurrencyType.symbol:
                        return position(value);
                    case Model.Enum.DisplayCurrencyType.name:
                        return checkPlural(value);
                    case Model.Enum.DisplayCurrencyType.native:
                        return native(value);
                    default:
                        // An enum value with no case of its own shows the converted amount with no
                        // currency label.
                        return ConvertCurrency(value, false);
                }
            }
            catch (Exception)
            {
                return string.Format("{0:N2}", value);
            }
        }

        public void OnShowDebugOrder(string title, List<Product> products)
        {
            string productInfo = "";
            int index = 1;
            products.ForEach(delegate (Product order)
            {
                // The stock field is printed as the quantity; a product with a null unit throws
                // here.
                productInfo += string.Format("{0}. {1} x{2} {3}\n", index++, order.name, order.stock, order.unit.name);
            });
            // The message box is modal and blocks the calling thread until it is dismissed.
            System.Windows.MessageBox.Show(title + "\n" + productInfo);
        }

        public List<Staff> GetStaffWithPinCodePermission(List<Staff> staffs, string type)
        {
            // A null list yields an empty list, so callers can iterate without a null check.
            if (staffs == null)
            {
                return new List<Staff>();
            }
            // Staff with no employment type or permissions are excluded rather than causing an
            // error.
            var staffWithPermissions = staffs.Where(staff => {
                if (staff != null && staff.employment_type != null && staff.employment_type.permissions != null)
                {
                    if (type.Equals("shop_discount_bill_edit_access"))
                    {
                        return staff.employment_type.permissions.shop_discount_bill_edit_access;
                    }
                    else if (type.Equals("shop_product_price_edit_access"))
                    {
                        return staff.employment_type.permissions.shop_product_price_edit_access;
                    }
                    else if (type.Equals("shop_open_cash_register_edit_access"))
                    {
                        return staff.employment_type.permissions.shop_open_cash_register_edit_access;
                    }
                    else if (type.Equals("shop_discount_per_item_edit_access"))
                    {
                        return staff.employment_type.permissions.shop_discount_per_item_edit_access;
                    }
                    else if (type.Equals("cancel_pause_sell_access"))
                    {
                        return staff.employment_type.permissions.cancel_pause_sell_access;
                    }
                    else if (type.Equals("ecommerce_edit_access"))
                    {
                        return staff.employment_type.permissions.ecommerce_edit_access;
                    }
                    else if (type.Equals("shop_product_qty_edit_access"))
                    {
                        return staff.employment_type.permissions.shop_product_qty_edit_access;
                    }
                    else if (type.Equals("shop_product_delete_access"))
                    {
                        return staff.employment_type.permissions.shop_product_delete_access;
                    }
                    else if (type.Equals("shop_kiosk_mode"))
                    {
                        return staff.employment_type.permissions.shop_kiosk_mode;
                    }
                }

                // An unrecognised permission name matches no branch and excludes every staff
                // member, giving an empty list.
                return false;
            }).ToList();
            return staffWithPermissions;
        }

        public async Task<int> GetPauseSaleNumber()
        {
            // The stored timestamp is seeded with the current time on first use, so the first call
            // never resets the counter.
            var nowDate = GetDateTimeCurrent();
            if (string.IsNullOrWhiteSpace(SolveNorettings.PauseSaleTimestamp))
            {
                SolveNorettings.PauseSaleTimestamp = nowDate;
            }
            var currentTimestamp = SolveNorettings.PauseSaleTimestamp;
            DateTime isPauseSaleDate = DateTime.Parse(currentTimestamp);
            DateTime nowSaleDate = DateTime.Parse(nowDate);
            // The counter resets only after more than a full day has passed; e.g. a 30-hour gap is
            // 1.25 days and resets, while exactly 24 hours does not.
            double daysDifference = (nowSaleDate - isPauseSaleDate).TotalDays;
            if(daysDifference > 1)
            {
                SolveNorettings.PauseSaleTimestamp = nowDate;
                SolveNorettings.PauseSaleNumber = 0;
            }
            // The pre-increment makes the first number of each period 1, not 0.
            var pauseSaleNumber = ++SolveNorettings.PauseSaleNumber;
            SolveNorettings = SolveNorettings;
            var changeset = new Dictionary<string, dynamic>
            {
                { "PauseSaleTimestamp", SolveNorettings.PauseSaleTimestamp },
                { "PauseSaleNumber", SolveNorettings.PauseSaleNumber }
            };
            // Only the two changed fields are written back to SQLite, and the returned number is
            // the one just persisted.
            await SQLiteHelper.Instance.UpdateFields(changeset, null);
            return pauseSaleNumber;
        }

        public int GetTitleTableNameLength(string name)
        {
            // Strips runs of the listed punctuation before counting, e.g. "A-1" becomes "A1" with
            // length 2.
            string cleanedString = Regex.Replace(name, @"[!@#$%^&*()_+\-=\[\]{};':""\\|,.<>\/?`~]+", "");
            return cleanedString.Length;
        }

        public List<PauseSale> GetNewTitleTableList(List<PauseSale> titleTableList, int amountTable)
        {
            // Works on a clone so the caller's list is never modified.
            List<PauseSale> newList = ObjectCopier.Clone(titleTableList);
            if (amountTable > titleTableList.Count)
            {
                // New tables continue numbering from the current count, e.g. 3 existing and
                // amountTable 5 adds tables 4 and 5 with name and title "4" and "5".
                for (int appendCount = titleTableList.Count; appendCount < amountTable; appendCount++)
                {
                    var number = $"{appendCount + 1}";
                    var length = GetTitleTableNameLength(number);
                    newList.Add(new PauseSale { table_no = appendCount + 1, name = number, title = number, name_length = length });
                }
            }
            else if (amountTable < titleTableList.Count)
            {
                // Shrinking removes tables from the end, keeping the first amountTable entries; a
                // negative amount makes RemoveRange throw.
                newList.RemoveRange(amountTable, (titleTableList.Count - amountTable));
            }
            return newList;
        }

        public bool CheckUseWholeSalePrice(Product product)
        {
            // The flag is read straight from the product; a null product throws.
            return product.status_received_wholesale_price;
        }

    }
}
