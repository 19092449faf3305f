/*
 * Wraps the shop server's HTTP API. Public methods build a relative path, send it through
 * GetAsync, GetAsyncWithCache, PostAsync, PutAsync, DeleteAsync or a hand-built client, and return
 * the JSON reply read with one shared settings object. Helper requests pass through a
 * CustomDelegatingHandler over the shared RealmManager, while login, version and branch calls set
 * device and session headers themselves. Many loaders fall back to RealmManager's local data when
 * offline or on failure, and cached GETs live in a per-instance memory cache. Sale and payment
 * posts report failures inside their results, with request-id flags, instead of throwing.
 */
using Dapper;
using Microsoft.Extensions.Caching.Abstractions;
using Microsoft.Extensions.Caching.InMemory;
using Microsoft.ML.OnnxRuntime.Tensors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using solbeto;
using solbeto.Converter;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Serilog;
using Serilog.Exceptions;
using Serilog.Sinks.File;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Printing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace solbeto.Services
{
    /// <summary>
    /// The constructor gives each instance its own RealmManager, memory cache and pair of file
    /// loggers, so a cached GET result is seen only by calls made on the same instance. The five QR
    /// methods near the end serve the second interface by handing straight to PostAsync.
    /// </summary>
    public class ShopsRepository : IShopsRepository, IBeamQrApi
    {
        private const Int32 CACHE_EXPIRE = 30;
        /// <summary>
        /// Local store behind every offline fallback in the Load methods. It is also handed to each
        /// CustomDelegatingHandler that the helper requests create. Being readonly, it is the same
        /// object for the whole life of the repository.
        /// </summary>
        private readonly RealmManager _realmManager;
        /// <summary>
        /// Only GetAsyncWithCache reads and fills this cache, and RemoveMemoryCache empties it one
        /// key at a time. Keys are the relative request path after GetAsyncWithCache appended its
        /// switchdbname parameter, so two databases never share an entry for the same path.
        /// </summary>
        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// Seconds from the TimeoutRequest setting, read once per instance. Because it is a public
        /// mutable field, a change affects only requests built afterwards. It bounds the plain
        /// HttpClient calls, PostAsync without longTimeout, GetTaxpayerByTaxIdAsync, and the two
        /// sale posts when they get no timeout.
        /// </summary>
        public TimeSpan DefaultTimeout = TimeSpan.FromSeconds(Properties.Settings.Default.TimeoutRequest);

        /// <summary>
        /// Every JsonConvert call here and every TryReplaceWithLite conversion shares this one
        /// object. Changing it changes how all replies and activity-log extracts are read.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings;

        /// <summary>
        /// Plain-text activity log. It is written only through WriteActivityInfo and
        /// WriteActivityError, so a logging failure never reaches a request.
        /// </summary>
        private Serilog.Core.Logger _activityLog;
        /// <summary>
        /// JSON error log. It is written only through WriteErrorLog, which PostAsync and PutAsync
        /// call for clock_schedule paths.
        /// </summary>
        private Serilog.Core.Logger _errorLog;

        public ShopsRepository()
        {
            _realmManager = new RealmManager();
            _memoryCache = new MemoryCache();
            // NullValueHandling.Ignore leaves a member at its initial value when the JSON holds
            // null. MissingMemberHandling.Ignore lets replies carry fields the models lack.
            // DateParseHandling.None keeps date text as strings instead of turning it into
            // DateTime.
            _serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Double,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                Converters = new List<JsonConverter>
                {
                    new IdRefObjectConverter()
                },
                Error = (sender, args) =>
                {
                    // Marking every error handled makes Json.NET skip a member it cannot convert
                    // and carry on. As a result, DeserializeObject calls in this class seldom
                    // throw on bad data: members stay at their defaults, and a reply that cannot
                    // be read at all can come back null or partly filled.
                    args.ErrorContext.Handled = true;
                }
            };

            // Log files go under LocalApplicationData\OBLAREX\Logs. Both loggers roll daily, cap
            // each file at 1 GiB (1024*1024*1024 bytes) and use shared mode so several processes
            // can write the same file. Activity logs are kept for 14 files and error logs for 7.
            // The error log writes one JSON event per entry, with the rendered message, and each
            // entry ends in a blank line.
            var logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"OBLAREX\Logs");

            // Create activity logger
            _activityLog = new LoggerConfiguration()
                .WriteTo.File(System.IO.Path.Combine(logPath, @"activity.txt"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 1024, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
                .CreateLogger();

            // Create error logger
            _errorLog = new LoggerConfiguration()
                .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder().WithDefaultDestructurers())
                .WriteTo.File(new Serilog.Formatting.Json.JsonFormatter("\n\n", true), System.IO.Path.Combine(logPath, @"error.txt"), fileSizeLimitBytes: 1024 * 1024 * 1024, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
                .CreateLogger();
        }

        /// <summary>
        /// Joins the configured base URL and a relative path by plain concatenation; no slash is
        /// added or removed. For example, a base ending in '/' plus bank gives a single separator.
        /// The base is read on every call, so a change made in Utility takes effect on the next
        /// request.
        /// </summary>
        public string optimizedBaseUrl(string api)
        {
            string baseurl = Utility.Instance.GetBaseURL();
            return baseurl + api;
        }

        private static readonly TimeSpan RequestIdStatusTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Queues one activity-log entry for a request that has a body and returns at once; the
        /// caller never waits for it or sees its errors. With savelogFile false only the method and
        /// path are written. Otherwise a JSON-object body is logged with its staff, member and
        /// buyer objects cut down to StaffLite or MemberLite and its transaction blanked; any other
        /// body is logged as its serialized text.
        /// </summary>
        private void SaveActivityLog(HttpMethod method, string uri, object body, bool savelogFile = true)
        {
            // The body is serialized on a pool thread. The entry therefore shows the body as it is
            // when the task runs, which can be after the request has already gone out.
            Task.Run(() =>
            {
                // Everything inside is wrapped, so any failure, from serialization to the logger,
                // drops the entry silently.
                try
                {
                    // DeleteAsync takes this branch, as does every PostAsync caller that passes
                    // savelogFile false. The bodies of those calls never reach the file.
                    if (!savelogFile)
                    {
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method, uri }) + "\n");
                        return;
                    }

                    JObject jBody = null;
                    if (body != null)
                    {
                        try
                        {
                            // A JObject body is deep-cloned because the steps below set some of
                            // its keys to null. Working on the caller's own object would change
                            // that object.
                            var asJObject = body as JObject;
                            if (asJObject != null)
                            {
                                jBody = (JObject)asJObject.DeepClone();
                            }
                            else
                            {
                                // Other bodies are round-tripped through JSON and kept only if the
                                // text starts with '{'. A list body such as [1,2], or a string
                                // body, skips the reduction and is logged whole below.
                                var json = JsonConvert.SerializeObject(body);
                                if (!string.IsNullOrEmpty(json) && json[0] == '{')
                                {
                                    jBody = JObject.Parse(json);
                                }
                            }
                        }
                        catch
                        {
                            // A body that fails to serialize or parse is treated like a non-object
                            // body. If it fails again in the plain branch below, the outer catch
                            // drops the entry.
                            jBody = null;
                        }
                    }

                    if (jBody == null)
                    {
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method, uri, payload = body == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(body) }) + "\n");
                        return;
                    }

                    // Holds the reduced objects under their own keys. For example, body
                    // {"staff":{...},"total":5} ends as
                    // {"staff":<StaffLite>,"payload":"{\"staff\":null,\"total\":5}"}: the rest of
                    // the body is kept as one compact string.
                    var newBody = new Dictionary<string, object>();
                    TryReplaceWithLite<StaffLite>(jBody, "staff", newBody);
                    TryReplaceWithLite<StaffLite>(jBody, "actual_staff_detail", newBody);
                    TryReplaceWithLite<StaffLite>(jBody, "staff_detail", newBody);
                    TryReplaceWithLite<MemberLite>(jBody, "member_detail", newBody);
                    TryReplaceWithLite<MemberLite>(jBody, "buyer", newBody);
                    TryReplaceWithLite<MemberLite>(jBody, "buyer_detail", newBody);

                    // A non-null transaction is replaced by null and not summarized, so the logged
                    // payload shows "transaction":null. A key that is absent or already null
                    // leaves shouldReplaceTransaction false.
                    var transaction = jBody["transaction"];
                    bool shouldReplaceTransaction = transaction != null && transaction.Type != JTokenType.Null;
                    if (shouldReplaceTransaction)
                    {
                        jBody["transaction"] = null;
                    }

                    // When no key was reduced or blanked, the caller's body is serialized again,
                    // so the entry looks the same as in the jBody-null branch.
                    if (newBody.Count > 0 || shouldReplaceTransaction)
                    {
                        newBody["payload"] = jBody.ToString(Formatting.None);
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method, uri, payload = newBody }) + "\n");
                    }
                    else
                    {
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method, uri, payload = Newtonsoft.Json.JsonConvert.SerializeObject(body) }) + "\n");
                    }
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Converts jBody[key] into T with the shared settings and moves it from jBody into
        /// newBody. Nothing changes when the key is absent, holds null, or holds a non-object such
        /// as an id string. If conversion throws, the key keeps its full value in the logged
        /// payload.
        /// </summary>
        private void TryReplaceWithLite<T>(JObject jBody, string key, Dictionary<string, object> newBody)
        {
            var token = jBody[key];
            if (token == null || token.Type != JTokenType.Object)
                return;

            try
            {
                // A serializer built from the shared settings is used so that their Error handler
                // and converters apply here too. A member T cannot hold is skipped rather than
                // failing the whole conversion.
                var serializer = JsonSerializer.Create(_serializerSettings);
                T typed = token.ToObject<T>(serializer);
                // The value is nulled only after ToObject succeeded, so a failed conversion never
                // loses the data from the log entry.
                jBody[key] = null;
                newBody[key] = typed;
            }
            catch { }
        }

        /// <summary>
        /// Every logged request in this class goes through this wrapper or the two below. Any
        /// exception from the logger is swallowed, so logging can never fail a request.
        /// </summary>
        private void WriteActivityInfo(string message)
        {
            try
            {
                _activityLog.Information(message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes an error-level entry to the same activity file; only UpdateMonitorRestaurant uses
        /// it.
        /// </summary>
        private void WriteActivityError(string message)
        {
            try
            {
                _activityLog.Error(message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes the exception with its structured details to the JSON error file. Only the catch
        /// blocks of PostAsync and PutAsync call it, and only for clock_schedule paths.
        /// </summary>
        private void WriteErrorLog(Exception exception, string message)
        {
            try
            {
                _errorLog.Error(exception, message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// GET through the delegating handler. It returns T on 2xx and throws otherwise. Timeouts
        /// surface as exceptions to the caller. savelogFile false keeps the query out of the
        /// activity log.
        /// </summary>
        public async Task<T> GetAsync<T>(string url, bool savelogFile = true)
        {
            string jsonResponse;
            try
            {
                // This method never cancels the token source; it only feeds SendAsync. The wait is
                // therefore bounded by the client and request timeouts alone.
                using (var cts = new CancellationTokenSource())
                {
                    // Each call builds a new client with a new CustomDelegatingHandler over the
                    // shared RealmManager, and disposes both when the call ends.
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var u = optimizedBaseUrl(url);
                        var request = new HttpRequestMessage(HttpMethod.Get, u);

                        // With savelogFile false only the path before '?' is logged:
                        // staff/verify-staff?staff_code=A&pin_code=1234 becomes
                        // staff/verify-staff. The request itself still uses the full url.
                        var logUrl = savelogFile ? url : url.Split('?')[0];
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Get, url = logUrl }) + "\n");

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                // The body is read as text first, whatever the status.
                                // ReadAsStringAsync buffers the content, which lets the
                                // ReadAsAsync call below read it a second time.
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    // Deserialization runs on a pool thread. Under the shared
                                    // settings a malformed member is skipped rather than thrown,
                                    // so T can come back partly filled.
                                    return await Task.Run(() => JsonConvert.DeserializeObject<T>(jsonResponse, _serializerSettings));
                                }
                                
                                // A 400 logs the status, body, base URL without query, and both
                                // header sets. It then throws a fixed Thai message instead of the
                                // server's own text.
                                if (response.StatusCode == HttpStatusCode.BadRequest)
                                {
                                    string result400 = await content.ReadAsStringAsync();
                                    WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { status = response.StatusCode, result = result400, baseUrl = optimizedBaseUrl(logUrl), requestHeader = client.DefaultRequestHeaders, responseHeader = response.Headers }));
                                    throw new Exception("ข้อมูลไม่ถูกต้อง (400)");
                                }

                                // Any other non-2xx status is read as an InfoResponse and its
                                // message thrown, or an empty message when it is blank. If no
                                // MediaTypeFormatter can read the body, ReadAsAsync throws
                                // instead, and the catch below maps that case.
                                var error = await content.ReadAsAsync<InfoResponse<object>>();
                                var message = !string.IsNullOrWhiteSpace(error.message) ? error.message : "";
                                throw new Exception(message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception passes here, including those thrown above. Only a message
                // mentioning MediaTypeFormatter, which ReadAsAsync produces when no formatter fits
                // the reply's content type, is replaced by a fixed Thai message; everything else
                // is rethrown with its stack intact.
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    throw new Exception("ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที");
                }
                throw;
            }
        }

        /// <summary>
        /// Like GetAsync, but it first turns each public property of config into a query parameter.
        /// It has no savelogFile switch and logs only the bare uri.
        /// </summary>
        public async Task<T> GetAsyncWithParamsAsync<T>(string uri, QueryShoppingCartPagination config)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var u = optimizedBaseUrl(uri);

                        var uriBuilder = new UriBuilder(u);
                        // ParseQueryString keeps any query already on uri, and its ToString
                        // URL-encodes names and values when they are written back.
                        var query = HttpUtility.ParseQueryString(uriBuilder.Query);

                        // Properties are read by reflection on the runtime type, so a subclass of
                        // QueryShoppingCartPagination adds its own properties too. Null values are
                        // left out. For example, page=2, limit=20, status=null gives
                        // ?page=2&limit=20.
                        var myType = config.GetType();
                        var Props = myType.GetProperties();

                        foreach (System.Reflection.PropertyInfo prop in Props)
                        {
                            // DynamicApi is never sent, even when it is set.
                            if (prop.Name.Equals("DynamicApi")) continue;
                            var value = prop.GetValue(config, null);
                            if (value != null)
                            {
                                // Values are formatted by string interpolation under the current
                                // culture. A bool is therefore sent as True or False, and a double
                                // uses the current culture's decimal separator.
                                query.Add(prop.Name, $"{value}");
                            }
                        }

                        uriBuilder.Query = query.ToString();
                        string url = uriBuilder.ToString();

                        var request = new HttpRequestMessage(HttpMethod.Get, url);
                        // The log shows the uri that was passed in, not the query built from
                        // config.
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Get, url = uri }) + "\n");

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    return await Task.Run(() => JsonConvert.DeserializeObject<T>(jsonResponse, _serializerSettings));
                                }
                                
                                if (response.StatusCode == HttpStatusCode.BadRequest)
                                {
                                    string result400 = await content.ReadAsStringAsync();
                                    WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { status = response.StatusCode, result = result400, baseUrl = optimizedBaseUrl(url), requestHeader = client.DefaultRequestHeaders, responseHeader = response.Headers }));
                                    throw new Exception("ข้อมูลไม่ถูกต้อง (400)");
                                }

                                var error = await content.ReadAsAsync<InfoResponse<object>>();
                                var message = !string.IsNullOrWhiteSpace(error.message) ? error.message : "";
                                throw new Exception(message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    throw new Exception("ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที");
                }
                throw;
            }
        }

        /// <summary>
        /// A GET that can serve results from, and store them in, the instance cache. The cache is
        /// used only when cacheExpiration is given; cachingEnabled controls both reading and
        /// writing, and forceSaveCache allows a write even when reading is off. Every non-2xx reply
        /// throws, without the server-message lookup GetAsync does.
        /// </summary>
        public async Task<TResult> GetAsyncWithCache<TResult>(string url, TimeSpan? cacheExpiration = null, bool cachingEnabled = true, CancellationTokenSource cancellationToken = null, bool forceSaveCache = false)
        {
            string jsonResponse;
            try
            {
                // When the caller passes its own token source, ownCts is null and this using
                // disposes nothing, so the caller's source stays alive. Only a source made here is
                // disposed.
                using (var ownCts = cancellationToken == null ? new CancellationTokenSource() : null)
                {
                    var cts = cancellationToken ?? ownCts;
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        // switchdbname is added before the cache lookup, so it becomes part of the
                        // key. With DBName shopA, bank becomes bank?switchdbname=shopA, and
                        // product/shop/pagination?page=1&limit=100 gets &switchdbname=shopA.
                        // RemoveMemoryCache needs this full form.
                        if (url.Contains("?"))
                        {
                            url = url + "&switchdbname=" + Utility.Instance.SolveNorettings.DBName;
                        }
                        else
                        {
                            url = url + "?switchdbname=" + Utility.Instance.SolveNorettings.DBName;
                        }

                        var u = optimizedBaseUrl(url);
                        var request = new HttpRequestMessage(HttpMethod.Get, u);

                        // Without an expiration nothing is read from or written to the cache,
                        // whatever cachingEnabled and forceSaveCache say.
                        bool caching = cacheExpiration != null;

                        // A hit needs cachingEnabled, an expiration, a stored entry and a non-null
                        // value. A hit returns before any request is made or any activity-log
                        // entry is written.
                        TResult cacheEntry;

                        // Look for cache value.
                        if (cachingEnabled && caching && _memoryCache.TryGetValue(url, out cacheEntry) && cacheEntry != null)
                        {
                            return cacheEntry;
                        }

                        // Only a cache miss reaches the network and the activity log.
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Get, url }) + "\n");

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    cacheEntry = await Task.Run(() => JsonConvert.DeserializeObject<TResult>(jsonResponse, _serializerSettings));

                                    // Save data in cache.
                                    if ((cachingEnabled || forceSaveCache) && caching && cacheEntry != null)
                                    {
                                        // A value is stored only when one was produced and caching
                                        // was asked for, and it lives for the given span. With
                                        // cachingEnabled false and forceSaveCache true, as
                                        // ReloadProductCachedListAsync passes, the read above is
                                        // skipped but the entry is refreshed here. A null result
                                        // is never stored.
                                        _memoryCache.Set(url, cacheEntry, cacheExpiration.Value);
                                    }
                                    return cacheEntry;
                                }
                                else
                                {
                                    // Every non-2xx status is logged, then thrown as fixed Thai
                                    // text ending in the status name in parentheses, such as
                                    // (NotFound) for 404. No server message is read.
                                    string result400 = await content.ReadAsStringAsync();
                                    WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { status = response.StatusCode, result = result400, baseUrl = optimizedBaseUrl(url), requestHeader = client.DefaultRequestHeaders, responseHeader = response.Headers }));
                                    throw new Exception($"ข้อมูลไม่ถูกต้อง ({response.StatusCode})");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The same MediaTypeFormatter mapping as GetAsync applies; every other exception,
                // including the status exception above, is rethrown.
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    throw new Exception("ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที");
                }
                throw;
            }
        }

        /// <summary>
        /// POST with a JSON body written by Json.NET's default settings, not the shared ones, so
        /// the body's own attributes decide its shape. longTimeout raises the request timeout to
        /// one minute. On non-2xx it throws, but some paths log the reply and then throw the
        /// server's message instead of a fixed one.
        /// </summary>
        public async Task<T> PostAsync<T>(string url, object body, bool longTimeout = false, bool savelogFile = true)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var u = optimizedBaseUrl(url);
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Post,
                            RequestUri = new Uri(u),
                            Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
                        };

                        // The chosen value is attached to the request through SetTimeout: one
                        // minute when longTimeout is set, DefaultTimeout otherwise.
                        var timeout = longTimeout ? TimeSpan.FromMinutes(1) : DefaultTimeout;
                        request.SetTimeout(timeout);
                        // The log entry is queued before sending and written in the background. It
                        // can land before or after any entry this call writes for the reply.
                        SaveActivityLog(HttpMethod.Post, url, body, savelogFile);

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    // Deserialization errors that the shared settings do not
                                    // absorb reach the caller unchanged.
                                    return await Task.Run(() =>
                                    {
                                        try
                                        {
                                            return JsonConvert.DeserializeObject<T>(jsonResponse, _serializerSettings);
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                    });
                                }
                                
                                // Any non-2xx reply on a clock_schedule path is logged with
                                // status, body and headers. It then falls through to the
                                // server-message throw below, skipping the 400 and 460 handling.
                                if (url.StartsWith("clock_schedule"))
                                {
                                    var result400 = await content.ReadAsStringAsync();
                                    WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { status = response.StatusCode, result = result400, baseUrl = optimizedBaseUrl(url), requestHeader = client.DefaultRequestHeaders, responseHeader = response.Headers }));
                                }
                                else if (response.StatusCode == HttpStatusCode.BadRequest)
                                {
                                    var result400 = await content.ReadAsStringAsync();

                                    WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { status = response.StatusCode, result = result400, baseUrl = optimizedBaseUrl(url), requestHeader = client.DefaultRequestHeaders, responseHeader = response.Headers }));
                                    // For a 400 on a path containing either payment-gateway prefix
                                    // checked here, the fixed text is not thrown, so the server's
                                    // message reaches the caller through the throw below. Every
                                    // other path gets the fixed 400 text.
                                    if (!url.Contains("payment-gateway/kbank") && !url.Contains("payment-gateway/beam"))
                                    {
                                        throw new Exception("ข้อมูลไม่ถูกต้อง (400)");
                                    }
                                }
                                else if (response.StatusCode == (HttpStatusCode)460)
                                {
                                    // Status 460 is not in the standard HttpStatusCode set. It is
                                    // mapped to the translated DialogConfirmPackageLimit text.
                                    throw new Exception("DialogConfirmPackageLimit".Translate());
                                }

                                // Any remaining status throws the server's message, or an empty
                                // message when that is blank.
                                var error = await content.ReadAsAsync<InfoResponse<object>>();
                                var message = !string.IsNullOrWhiteSpace(error.message) ? error.message : "";
                                throw new Exception(message);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // For clock_schedule paths every failure, including the exceptions thrown above,
                // is also written to the JSON error log before the usual mapping.
                if (url.StartsWith("clock_schedule"))
                {
                    WriteErrorLog(e, e.Message);
                }
                if (e.Message.Contains("MediaTypeFormatter"))
                {
                    throw new Exception("ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที");
                }
                throw;
            }
        }

        /// <summary>
        /// PUT counterpart of PostAsync. It always logs its body, sets no per-request timeout and
        /// has no 460 mapping.
        /// </summary>
        public async Task<T> PutAsync<T>(string url, object body)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var u = optimizedBaseUrl(url);
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Put,
                            RequestUri = new Uri(u),
                            Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
                        };

                        SaveActivityLog(HttpMethod.Put, url, body);

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    return await Task.Run(() => JsonConvert.DeserializeObject<T>(jsonResponse, _serializerSettings));
                                }
                                
                                // clock_schedule paths log the failure and fall through to the
                                // server message, as in PostAsync.
                                if (url.StartsWith("clock_schedule"))
                                {
                                    var result400 = await content.ReadAsStringAsync();
                                    WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { status = response.StatusCode, result = result400, baseUrl = optimizedBaseUrl(url), requestHeader = client.DefaultRequestHeaders, responseHeader = response.Headers }));
                                }
                                else if (response.StatusCode == HttpStatusCode.BadRequest)
                                {
                                    var result400 = await content.ReadAsStringAsync();
                                    WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { status = response.StatusCode, result = result400, baseUrl = optimizedBaseUrl(url), requestHeader = client.DefaultRequestHeaders, responseHeader = response.Headers }));
                                    // The fixed 400 text is thrown unless the url both starts with
                                    // tax/abbreviate/ and ends with /cancellation.
                                    // tax/abbreviate/42/cancellation falls through and throws the
                                    // server's message, which is what CancelTaxinvoiceAbbreviate
                                    // receives; tax/invoice/42/cancellation gets the fixed text.
                                    if (!url.StartsWith("tax/abbreviate/") || !url.EndsWith("/cancellation"))
                                    {
                                        throw new Exception("ข้อมูลไม่ถูกต้อง (400)");
                                    }
                                }

                                var error = await content.ReadAsAsync<InfoResponse<object>>();
                                var message = !string.IsNullOrWhiteSpace(error.message) ? error.message : "";
                                throw new Exception(message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // clock_schedule failures go to the JSON error log here as well, then get the same
                // mapping as the other helpers.
                if (url.StartsWith("clock_schedule"))
                {
                    WriteErrorLog(ex, ex.Message);
                }
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    throw new Exception("ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที");
                }
                throw;
            }
        }

        /// <summary>
        /// DELETE with no body. A 400 throws the fixed text, and other failures throw the server's
        /// message, as in GetAsync.
        /// </summary>
        public async Task<T> DeleteAsync<T>(string url)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var u = optimizedBaseUrl(url);
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Delete,
                            RequestUri = new Uri(u)
                        };
                        // A null body with savelogFile false logs only the method and path.
                        SaveActivityLog(HttpMethod.Delete, url, null, false);

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    return await Task.Run(() => JsonConvert.DeserializeObject<T>(jsonResponse, _serializerSettings));
                                }

                                if (response.StatusCode == HttpStatusCode.BadRequest)
                                {
                                    string result400 = await content.ReadAsStringAsync();
                                    WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { status = response.StatusCode, result = result400, baseUrl = optimizedBaseUrl(url), requestHeader = client.DefaultRequestHeaders, responseHeader = response.Headers }));
                                    throw new Exception("ข้อมูลไม่ถูกต้อง (400)");
                                }

                                var error = await content.ReadAsAsync<InfoResponse<object>>();
                                var message = !string.IsNullOrWhiteSpace(error.message) ? error.message : "";
                                throw new Exception(message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    throw new Exception("ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที");
                }
                throw;
            }
        }

        /// <summary>
        /// Evicts one GetAsyncWithCache entry. The key must be the exact stored form: path plus the
        /// appended switchdbname parameter, such as bank?switchdbname=shopA. Passing just bank
        /// matches nothing.
        /// </summary>
        public void RemoveMemoryCache(string uri)
        {
            _memoryCache.Remove(uri);
        }

        /// <summary>
        /// Fetches a WifiAccessToSOLVENORhow from an absolute url the caller supplies, outside the
        /// base URL and the delegating handler. It never throws: any failure, including a body that
        /// cannot be read, yields an empty object.
        /// </summary>
        public async Task<WifiAccessToSOLVENORhow> LoadSolveNorhowInfoAsync(string url)
        {
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    // A plain HttpClient is used, so the device and version headers the helper
                    // requests get elsewhere are added here by hand.
                    using (var client = new HttpClient())
                    {
                        var version = Utility.Instance.Version;
                        var osVetsion = DeviceInfo.GetOSVersion();
                        var manufacture = DeviceInfo.GetManufacturer();
                        var deviceName = DeviceInfo.GetDeviceName();

                        // The request below has no RequestUri, so HttpClient sends it to
                        // BaseAddress itself. url must therefore be the complete endpoint.
                        client.BaseAddress = new Uri(url);
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.UserAgent.Clear();
                        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBLAREX-Windows", version));
                        client.DefaultRequestHeaders.Add("x-platform", "windows");
                        // The device name is URL-encoded before going into a header: spaces become
                        // '+' and non-ASCII characters are percent-encoded. The receiver sees the
                        // encoded form.
                        var encodingDeviceName = WebUtility.UrlEncode(deviceName);
                        client.DefaultRequestHeaders.Add("x-device-name", encodingDeviceName);
                        client.DefaultRequestHeaders.Add("x-os-version", osVetsion);
                        client.DefaultRequestHeaders.Add("x-manufacture", manufacture);
                        client.DefaultRequestHeaders.Add("x-app-version", version);
                        client.DefaultRequestHeaders.Add("x-device-id", Utility.Instance.GetClientID());
                        // Session headers from Utility are added after the fixed ones, in the same
                        // order in every plain-client method here.
                        Utility.Instance.AddSessionHeaders(client.DefaultRequestHeaders);
                        // client.Timeout bounds the whole call at DefaultTimeout.
                        client.Timeout = DefaultTimeout;

                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Get
                        };

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                var result = new WifiAccessToSOLVENORhow();
                                // The reply is read whatever the status, so an error body of the
                                // same shape is returned as if it were data.
                                var temp = await content.ReadAsAsync<WifiAccessToSOLVENORhow>();

                                result = temp;
                                return result;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return new WifiAccessToSOLVENORhow();
            }
        }

        /// <summary>
        /// Asks the server for Windows release info for the running version. A non-blank
        /// testBaseURL replaces the configured base URL, and a non-blank status is appended as a
        /// query parameter. Any failure, including a non-2xx reply, returns null.
        /// </summary>
        public async Task<InfoResponseList<VersionProgram>> LoadVersionProgramAsync(string testBaseURL = null, string status = null)
        {
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = new HttpClient())
                    {
                        var version = Utility.Instance.Version;
                        var osVetsion = DeviceInfo.GetOSVersion();
                        var manufacture = DeviceInfo.GetManufacturer();
                        var deviceName = DeviceInfo.GetDeviceName();
                        var baseURL = Utility.Instance.GetBaseURL();
                        var urlToUse = string.IsNullOrWhiteSpace(testBaseURL) ? baseURL : testBaseURL;
                        client.BaseAddress = new Uri(urlToUse);
                        // With status beta the url ends in &status=beta; with a blank status
                        // nothing is added. No value in this url is URL-encoded.
                        var statusUrl = !string.IsNullOrWhiteSpace(status) ? "&status=" + status : "";
                        var url = $"release/windows/version?version_code={Utility.Instance.VersionCode}&version_name={Utility.Instance.Version}{statusUrl}";
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.UserAgent.Clear();
                        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBLAREX-Windows", version));
                        client.DefaultRequestHeaders.Add("x-platform", "windows");
                        var encodingDeviceName = WebUtility.UrlEncode(deviceName);
                        client.DefaultRequestHeaders.Add("x-device-name", encodingDeviceName);
                        client.DefaultRequestHeaders.Add("x-os-version", osVetsion);
                        client.DefaultRequestHeaders.Add("x-manufacture", manufacture);
                        client.DefaultRequestHeaders.Add("x-app-version", version);
                        client.DefaultRequestHeaders.Add("x-device-id", Utility.Instance.GetClientID());
                        Utility.Instance.AddSessionHeaders(client.DefaultRequestHeaders);
                        client.Timeout = DefaultTimeout;
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            method = HttpMethod.Get,
                            url
                        }) + "\n");

                        // A relative url is resolved against BaseAddress. The base must end in '/'
                        // for the path to be appended rather than replace its last segment.
                        using (var response = await client.GetAsync(url, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                var result = new InfoResponseList<VersionProgram>();

                                string jsonResult = await content.ReadAsStringAsync();
                                // The text read just before buffers the content, so ReadAsAsync
                                // can read it again.
                                var temp = await content.ReadAsAsync<InfoResponseList<VersionProgram>>();

                                result = temp;

                                // A non-2xx reply throws its own message, which the catch below
                                // turns into null like any other error.
                                if (response.IsSuccessStatusCode)
                                    return result;
                                else
                                    throw new Exception(result.message);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the server-side notification list stored under key. Any failure gives an empty
        /// list, while a reply without data returns null.
        /// </summary>
        public async Task<List<MQTTNotification>> LoadCachesAsync(string key)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<MQTTNotification>>($"caches/{key}");
                return result.data;
            }
            catch (Exception)
            {
                return new List<MQTTNotification>();
            }
        }

        /// <summary>
        /// Stores notifications under key on the server. savelogFile false keeps the list out of
        /// the activity log. Errors reach the caller.
        /// </summary>
        public async Task<List<MQTTNotification>> SetCachesAsync(string key, List<MQTTNotification> notifications)
        {
            try
            {
                var result = await PostAsync<InfoResponseList<MQTTNotification>>($"caches", new { key, notifications }, false, false);
                return result.data;
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Removes the server-side entry under key and returns the list in the reply. A DELETE logs
        /// no body.
        /// </summary>
        public async Task<List<MQTTNotification>> DeleteCachesAsync(string key)
        {
            try
            {
                var result = await DeleteAsync<InfoResponseList<MQTTNotification>>($"caches/{key}");
                return result.data;
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Signs in with email and password over a plain client. A 2xx reply returns the parsed
        /// InfoResponse, and 406 and 400 return an InfoResponse carrying errorCode. Other statuses
        /// and all transport errors throw. Progress is traced through the static Serilog Log, not
        /// this class's own loggers.
        /// </summary>
        public async Task<InfoResponse<Staff>> LoginAsync(string email, string password)
        {
            var sw = Stopwatch.StartNew();
            // These placeholders stay in the log lines when the failure comes before the base URL
            // is read.
            string baseURLForLog = "(unknown)";
            string fullUrlForLog = "(unknown)";
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = new HttpClient())
                    {
                        var version = Utility.Instance.Version;
                        var osVetsion = DeviceInfo.GetOSVersion();
                        var manufacture = DeviceInfo.GetManufacturer();
                        var deviceName = DeviceInfo.GetDeviceName();
                        var baseURL = Utility.Instance.GetBaseURL();
                        baseURLForLog = baseURL;

                        client.BaseAddress = new Uri(baseURL);

                        // The query carries the email as typed and not URL-encoded, while the body
                        // below sends it lower-cased.
                        var url = "login/session?username=" + email;
                        fullUrlForLog = baseURL + url;

                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.UserAgent.Clear();
                        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBLAREX-Windows", version));
                        client.DefaultRequestHeaders.Add("x-platform", "windows");
                        var encodingDeviceName = WebUtility.UrlEncode(deviceName);
                        client.DefaultRequestHeaders.Add("x-device-name", encodingDeviceName);
                        client.DefaultRequestHeaders.Add("x-os-version", osVetsion);
                        client.DefaultRequestHeaders.Add("x-manufacture", manufacture);
                        client.DefaultRequestHeaders.Add("x-app-version", version);
                        client.DefaultRequestHeaders.Add("x-device-id", Utility.Instance.GetClientID());
                        Utility.Instance.AddSessionHeaders(client.DefaultRequestHeaders);
                        client.Timeout = DefaultTimeout;

                        // Log is Serilog's static logger. These [LOGIN] lines go to whatever sinks
                        // it has, not to the activity or error files built in the constructor.
                        Log.Information("[LOGIN][HTTP] -> POST {Url} | timeout={Timeout}s oblarexVersion={Ver} os={OS} mfr={Mfr} device={Device}",
                            fullUrlForLog, DefaultTimeout.TotalSeconds, version, osVetsion, manufacture, deviceName);

                        var body = new
                        {
                            username = email.ToLower(),
                            password
                        };

                        // The activity entry records only the lower-cased username. No log line in
                        // this method includes the password.
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Post, uri = "login", payload = new { username = email.ToLower() } }) + "\n");

                        using (var response = await client.PostAsJsonAsync(url, body, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                // The raw body is kept for length logging, error previews, and as
                                // the exception text when parsing fails.
                                var dump = await content.ReadAsStringAsync();
                                Log.Information("[LOGIN][HTTP] <- {Status}({Code}) {Url} | elapsed={Ms}ms bodyLen={Len} contentType={Ct}",
                                    response.StatusCode, (int)response.StatusCode, fullUrlForLog, sw.ElapsedMilliseconds,
                                    dump?.Length ?? -1, response.Content?.Headers?.ContentType?.ToString());

                                // try-catch เฉพาะตรง deserialize
                                InfoResponse<Staff> result = null;
                                try
                                {
                                    // Parsing happens before the status check, so error replies
                                    // carrying a message are understood too. On failure the raw
                                    // body becomes the thrown message, or the parser's message
                                    // when the body is empty; the generic catch below logs it and
                                    // rethrows.
                                    var temp = await content.ReadAsAsync<InfoResponse<Staff>>();
                                    result = temp;
                                }
                                catch (Exception deserEx)
                                {
                                    Log.Error(deserEx, "[LOGIN][HTTP] !! ReadAsAsync<InfoResponse<Staff>> failed | Type={Type} Msg='{Msg}'",
                                        deserEx.GetType().FullName, deserEx.Message);
                                    // deserialize ไม่ได้ = ใส่ dump ลงใน message ของ Exception ใหม่ (ไม่แก้ตัวแปร result ก่อนหน้า)
                                    throw new Exception(string.IsNullOrEmpty(dump) ? deserEx.Message : dump);
                                }

                                if (response.IsSuccessStatusCode)
                                {
                                    Log.Information("[LOGIN][HTTP] success | success={S} hasToken={HasTok} shopCount={SC} staffId={Sid}",
                                        result?.success, !string.IsNullOrWhiteSpace(result?.token), result?.shop?.Count, result?.data?._id);
                                    return result;
                                }
                                else
                                {
                                    // Log body dump + status + server message
                                    if (!string.IsNullOrEmpty(dump))
                                    {
                                        // A 4000-character body is logged as its first 1500
                                        // characters followed by ...[truncated]. Shorter bodies
                                        // are logged whole.
                                        var preview = dump.Length > 1500 ? dump.Substring(0, 1500) + "...[truncated]" : dump;
                                        Log.Information("[LOGIN][HTTP] failure body preview: {Body}", preview);
                                    }
                                    Log.Warning("[LOGIN][HTTP] non-2xx | StatusCode={Status} ServerMsg='{Msg}' Url={Url}",
                                        response.StatusCode, result?.message, fullUrlForLog);

                                    // The activity file gets the status, the whole body and both
                                    // header sets, with no truncation.
                                    WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new
                                    {
                                        status = response.StatusCode,
                                        result = dump,
                                        baseUrl = optimizedBaseUrl(url),
                                        requestHeader = client.DefaultRequestHeaders,
                                        responseHeader = response.Headers
                                    }));

                                    // A 406 returns without throwing. It carries the server's
                                    // message and errorCode 406 so the caller can branch on it.
                                    if (response.StatusCode == HttpStatusCode.NotAcceptable)
                                    {
                                        Log.Information("[LOGIN][HTTP] map 406 -> errorCode=406");
                                        return new InfoResponse<Staff>
                                        {
                                            errorCode = 406,
                                            message = result.message
                                        };
                                    }
                                    else if (response.StatusCode == HttpStatusCode.BadRequest)
                                    {
                                        // A 400 returns errorCode 400 with no message. The
                                        // server's text appears only in the logs.
                                        Log.Information("[LOGIN][HTTP] map 400 -> errorCode=400");
                                        return new InfoResponse<Staff> { errorCode = 400 };
                                    }
                                    else
                                    {
                                        // The message is taken in this order: server message, then
                                        // raw body, then status text. A 502 with an empty body
                                        // throws HTTP 502 BadGateway.
                                        var msg = !string.IsNullOrEmpty(result?.message)
                                            ? result.message
                                            : (string.IsNullOrEmpty(dump)
                                                ? $"HTTP {(int)response.StatusCode} {response.StatusCode}"
                                                : dump);
                                        Log.Warning("[LOGIN][HTTP] throw Exception(\"{Msg}\")", msg);
                                        throw new Exception(msg);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (TaskCanceledException tex)
            {
                // Catch order matters: the specific types must come before the generic one. A
                // client.Timeout expiry surfaces as TaskCanceledException and lands here.
                sw.Stop();
                Log.Error(tex, "[LOGIN][HTTP] !! TIMEOUT/Cancelled after {Ms}ms | Url={Url} timeout={To}s Inner={Inner}",
                    sw.ElapsedMilliseconds, fullUrlForLog, DefaultTimeout.TotalSeconds, tex.InnerException?.Message);
                throw;
            }
            catch (HttpRequestException rex)
            {
                // Name resolution, connection and TLS failures arrive as HttpRequestException,
                // with the cause in InnerException.
                sw.Stop();
                Log.Error(rex, "[LOGIN][HTTP] !! HttpRequestException after {Ms}ms | Url={Url} BaseURL={Base} Msg='{Msg}' InnerType={ITy} InnerMsg='{IMsg}'",
                    sw.ElapsedMilliseconds, fullUrlForLog, baseURLForLog, rex.Message,
                    rex.InnerException?.GetType().FullName, rex.InnerException?.Message);
                throw;
            }
            catch (WebException wex)
            {
                sw.Stop();
                Log.Error(wex, "[LOGIN][HTTP] !! WebException after {Ms}ms | Url={Url} Status={Status} Msg='{Msg}'",
                    sw.ElapsedMilliseconds, fullUrlForLog, wex.Status, wex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Exceptions this method throws inside the try, such as the non-2xx and
                // parse-failure cases, end here. They are rethrown unless remapped below.
                sw.Stop();
                Log.Error(ex, "[LOGIN][HTTP] !! Exception after {Ms}ms | Url={Url} Type={Type} Msg='{Msg}' InnerType={ITy} InnerMsg='{IMsg}'",
                    sw.ElapsedMilliseconds, fullUrlForLog, ex.GetType().FullName, ex.Message,
                    ex.InnerException?.GetType().FullName, ex.InnerException?.Message);
                // Error converting value is text Json.NET uses for a value it cannot convert. When
                // the message contains it, the email and message are also sent through Utility's
                // notify call on the OFFLINE_WINDOWS channel with the current ShopInfo. The
                // exception still propagates.
                if (ex.Message.Contains("Error converting value"))
                {
                    Utility.Instance.NotifyTelegramCodeMobiles("Email: " + email + " " + ex.Message, TelegramChannel.OFFLINE_WINDOWS, Utility.Instance.ShopInfo);
                }

                // The same MediaTypeFormatter remapping as the request helpers.
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    throw new Exception("ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที");
                }
                throw;
            }
        }

        /// <summary>
        /// Signs a user in on an admin's credentials: the body carries the user's email as username
        /// plus the admin's email and password. Unlike LoginAsync there is no 406 or 400 mapping,
        /// so every non-2xx reply throws. Nothing is written to the activity log.
        /// </summary>
        public async Task<InfoResponse<Staff>> LoginForAdminAsync(string emailUser, string emailAdmin, string passwordAdmin)
        {
            var sw = Stopwatch.StartNew();
            string baseURLForLog = "(unknown)";
            string fullUrlForLog = "(unknown)";
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = new HttpClient())
                    {
                        var version = Utility.Instance.Version;
                        var osVetsion = DeviceInfo.GetOSVersion();
                        var manufacture = DeviceInfo.GetManufacturer();
                        var deviceName = DeviceInfo.GetDeviceName();
                        var baseURL = Utility.Instance.GetBaseURL();
                        baseURLForLog = baseURL;

                        client.BaseAddress = new Uri(baseURL);
                        // This full URL is used only in log lines. The request posts to the
                        // relative login/admin path against BaseAddress.
                        fullUrlForLog = baseURL + "login/admin";

                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.UserAgent.Clear();
                        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBLAREX-Windows", version));
                        client.DefaultRequestHeaders.Add("x-platform", "windows");
                        var encodingDeviceName = WebUtility.UrlEncode(deviceName);
                        client.DefaultRequestHeaders.Add("x-device-name", encodingDeviceName);
                        client.DefaultRequestHeaders.Add("x-os-version", osVetsion);
                        client.DefaultRequestHeaders.Add("x-manufacture", manufacture);
                        client.DefaultRequestHeaders.Add("x-app-version", version);
                        client.DefaultRequestHeaders.Add("x-device-id", Utility.Instance.GetClientID());
                        Utility.Instance.AddSessionHeaders(client.DefaultRequestHeaders);
                        client.Timeout = DefaultTimeout;

                        Log.Information("[LOGIN-ADMIN][HTTP] -> POST {Url} | timeout={Timeout}s userEmail={Email} adminEmail={AdminEmail}",
                            fullUrlForLog, DefaultTimeout.TotalSeconds, emailUser, emailAdmin);

                        // Both emails are lower-cased; the password is sent as given.
                        var body = new
                        {
                            username = emailUser.ToLower(),
                            email = emailAdmin.ToLower(),
                            password = passwordAdmin
                        };

                        using (var response = await client.PostAsJsonAsync("login/admin", body, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                var dump = await content.ReadAsStringAsync();
                                Log.Information("[LOGIN-ADMIN][HTTP] <- {Status}({Code}) {Url} | elapsed={Ms}ms bodyLen={Len}",
                                    response.StatusCode, (int)response.StatusCode, fullUrlForLog, sw.ElapsedMilliseconds,
                                    dump?.Length ?? -1);

                                InfoResponse<Staff> result = null;
                                try
                                {
                                    var temp = await content.ReadAsAsync<InfoResponse<Staff>>();
                                    result = temp;
                                }
                                catch (Exception deserEx)
                                {
                                    Log.Error(deserEx, "[LOGIN-ADMIN][HTTP] !! ReadAsAsync failed | Type={Type} Msg='{Msg}'",
                                        deserEx.GetType().FullName, deserEx.Message);
                                    // As in LoginAsync, an unparseable reply throws its raw body,
                                    // or the parser's message when the body is empty.
                                    throw new Exception(string.IsNullOrEmpty(dump) ? deserEx.Message : dump);
                                }

                                if (response.IsSuccessStatusCode)
                                {
                                    Log.Information("[LOGIN-ADMIN][HTTP] success | success={S} hasToken={HasTok} shopCount={SC}",
                                        result?.success, !string.IsNullOrWhiteSpace(result?.token), result?.shop?.Count);
                                    return result;
                                }

                                if (!string.IsNullOrEmpty(dump))
                                {
                                    var preview = dump.Length > 1500 ? dump.Substring(0, 1500) + "...[truncated]" : dump;
                                    Log.Information("[LOGIN-ADMIN][HTTP] failure body preview: {Body}", preview);
                                }

                                // The same message order as LoginAsync: server message, then raw
                                // body, then HTTP code and name.
                                var msg = !string.IsNullOrEmpty(result?.message)
                                    ? result.message
                                    : (string.IsNullOrEmpty(dump)
                                        ? $"HTTP {(int)response.StatusCode} {response.StatusCode}"
                                        : dump);
                                Log.Warning("[LOGIN-ADMIN][HTTP] non-2xx -> throw Exception(\"{Msg}\") | StatusCode={Status}", msg, response.StatusCode);
                                throw new Exception(msg);
                            }
                        }
                    }
                }
            }
            catch (TaskCanceledException tex)
            {
                // These catch blocks mirror LoginAsync but do no remapping or notifying. Each
                // exception is logged and rethrown unchanged.
                sw.Stop();
                Log.Error(tex, "[LOGIN-ADMIN][HTTP] !! TIMEOUT/Cancelled after {Ms}ms | Url={Url} timeout={To}s Inner={Inner}",
                    sw.ElapsedMilliseconds, fullUrlForLog, DefaultTimeout.TotalSeconds, tex.InnerException?.Message);
                throw;
            }
            catch (HttpRequestException rex)
            {
                sw.Stop();
                Log.Error(rex, "[LOGIN-ADMIN][HTTP] !! HttpRequestException after {Ms}ms | Url={Url} BaseURL={Base} Msg='{Msg}' InnerType={ITy} InnerMsg='{IMsg}'",
                    sw.ElapsedMilliseconds, fullUrlForLog, baseURLForLog, rex.Message,
                    rex.InnerException?.GetType().FullName, rex.InnerException?.Message);
                throw;
            }
            catch (WebException wex)
            {
                sw.Stop();
                Log.Error(wex, "[LOGIN-ADMIN][HTTP] !! WebException after {Ms}ms | Url={Url} Status={Status} Msg='{Msg}'",
                    sw.ElapsedMilliseconds, fullUrlForLog, wex.Status, wex.Message);
                throw;
            }
            catch (Exception ex)
            {
                sw.Stop();
                Log.Error(ex, "[LOGIN-ADMIN][HTTP] !! Exception after {Ms}ms | Url={Url} Type={Type} Msg='{Msg}' InnerType={ITy} InnerMsg='{IMsg}'",
                    sw.ElapsedMilliseconds, fullUrlForLog, ex.GetType().FullName, ex.Message,
                    ex.InnerException?.GetType().FullName, ex.InnerException?.Message);
                throw;
            }
        }

        /// <summary>
        /// Posts an empty object to logout and ignores any failure, so a caller cannot tell whether
        /// the server saw it.
        /// </summary>
        public async Task Logout()
        {
            try
            {
                await PostAsync<object>("logout", new { }, false, true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Tells the server which shop the staff member works in, using the login token passed in.
        /// The reply is neither read nor checked: a non-2xx status returns normally, and only
        /// exceptions from sending reach the caller.
        /// </summary>
        public async Task SetSelectBranchAsync(string staff_id, string shop_id, string tokenLogin)
        {
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = new HttpClient())
                    {
                        var version = Utility.Instance.Version;
                        var osVetsion = DeviceInfo.GetOSVersion();
                        var manufacture = DeviceInfo.GetManufacturer();
                        var deviceName = DeviceInfo.GetDeviceName();
                        var baseURL = Utility.Instance.GetBaseURL();

                        client.BaseAddress = new Uri(baseURL);

                        var url = "update/branch/select";

                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        // As in LoadCashRegisterAsync, the token is sent explicitly as
                        // x-access-token, alongside whatever AddSessionHeaders adds below.
                        client.DefaultRequestHeaders.Add("x-access-token", tokenLogin);
                        client.DefaultRequestHeaders.UserAgent.Clear();
                        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBLAREX-Windows", version));
                        client.DefaultRequestHeaders.Add("x-platform", "windows");
                        var encodingDeviceName = WebUtility.UrlEncode(deviceName);
                        client.DefaultRequestHeaders.Add("x-device-name", encodingDeviceName);
                        client.DefaultRequestHeaders.Add("x-os-version", osVetsion);
                        client.DefaultRequestHeaders.Add("x-manufacture", manufacture);
                        client.DefaultRequestHeaders.Add("x-app-version", version);
                        client.DefaultRequestHeaders.Add("x-device-id", Utility.Instance.GetClientID());
                        Utility.Instance.AddSessionHeaders(client.DefaultRequestHeaders);
                        client.Timeout = DefaultTimeout;

                        var body = new
                        {
                            staff_id,
                            shop_id
                        };

                        // The body holds only two ids, so it is logged directly rather than
                        // through SaveActivityLog.
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Post, uri = url, payload = body }) + "\n");
                        await client.PostAsJsonAsync(url, body, cts.Token);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists cash registers over a plain client with the given token. The reply is parsed
        /// whatever its status: a 2xx returns its data list, and anything else throws the server's
        /// message.
        /// </summary>
        public async Task<List<CashRegister>> LoadCashRegisterAsync(string tokenLogin)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = new HttpClient())
                    {
                        var version = Utility.Instance.Version;
                        var osVetsion = DeviceInfo.GetOSVersion();
                        var manufacture = DeviceInfo.GetManufacturer();
                        var deviceName = DeviceInfo.GetDeviceName();
                        var baseURL = Utility.Instance.GetBaseURL();

                        client.BaseAddress = new Uri(baseURL);

                        var url = string.Format($"cash/register", Utility.Instance.SolveNorettings.DBName);

                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.Add("x-access-token", tokenLogin);
                        client.DefaultRequestHeaders.UserAgent.Clear();
                        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBLAREX-Windows", version));
                        client.DefaultRequestHeaders.Add("x-platform", "windows");
                        var encodingDeviceName = WebUtility.UrlEncode(deviceName);
                        client.DefaultRequestHeaders.Add("x-device-name", encodingDeviceName);
                        client.DefaultRequestHeaders.Add("x-os-version", osVetsion);
                        client.DefaultRequestHeaders.Add("x-manufacture", manufacture);
                        client.DefaultRequestHeaders.Add("x-app-version", version);
                        client.DefaultRequestHeaders.Add("x-device-id", Utility.Instance.GetClientID());
                        Utility.Instance.AddSessionHeaders(client.DefaultRequestHeaders);
                        client.Timeout = DefaultTimeout;

                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Get, uri = url }) + "\n");

                        using (var response = await client.GetAsync(url, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();
                                // Parsed before the status check so the error message can be read
                                // from the same object.
                                var temp = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponseList<CashRegister>>(jsonResponse, _serializerSettings));
                                var result = temp;

                                if (response.IsSuccessStatusCode)
                                    return result.data;
                                throw new Exception(result.message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    throw new Exception("ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที");
                }
                throw;
            }
        }

        /// <summary>
        /// Reports client info and ignores every failure. The body is logged through
        /// SaveActivityLog.
        /// </summary>
        public async Task SendDataOnlineClientInfoAsync(OnlineClientInfo onlineClientInfo)
        {
            try
            {
                await PostAsync<object>("online/client/info", onlineClientInfo, false, true);
            }
            catch (Exception) { }
        }

        public async Task<InfoResponseSwitchShop> SwitchShopSessionAsync(string shop_id)
        {
            // This catch-and-rethrow, like those in the wrappers below, passes the exception from
            // GetAsync to the caller with its stack intact.
            try
            {
                var result = await GetAsync<InfoResponseSwitchShop>($"switch/shop/{shop_id}/session");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same as SwitchShopSessionAsync, but on the temporary path.
        /// </summary>
        public async Task<InfoResponseSwitchShop> SwitchShopTemporarySessionAsync(string shop_id)
        {
            try
            {
                var result = await GetAsync<InfoResponseSwitchShop>($"switch/shop/{shop_id}/temporary");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Lists shops for branch switching. With isFetchDataFromServer false it returns an empty
        /// InfoResponseList without touching the network, and it returns the same empty object on a
        /// non-2xx reply or any exception. Callers cannot tell offline from failure by the result
        /// alone.
        /// </summary>
        public async Task<InfoResponseList<Shop>> LoadShopListAsync(bool isFetchDataFromServer)
        {
            string jsonResponse;
            if (!isFetchDataFromServer) return new InfoResponseList<Shop>();

            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var url = optimizedBaseUrl("myshop/switch-branch");
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Get,
                            RequestUri = new Uri(url)
                        };

                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Get, uri = "myshop/switch-branch" }) + "\n");

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    return await Task.Run(() => JsonConvert.DeserializeObject<InfoResponseList<Shop>>(jsonResponse, _serializerSettings));
                                }
                                return new InfoResponseList<Shop>();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return new InfoResponseList<Shop>();
            }
        }

        /// <summary>
        /// Pattern shared by several loaders below. With isFetchDataFromServer false, the local
        /// RealmManager list is returned if it exists; a null local list falls through to the
        /// server. The server path uses GetAsyncWithCache with a 30-minute lifetime, and any
        /// failure returns the local list again, which may be null.
        /// </summary>
        public async Task<List<BankAccount>> LoadBankAccountListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetBankAccountAll());
                if (resultLocal != null) return resultLocal;
            }

            try
            {
                // cachingEnable false fetches fresh data; adding forceSaveCache also stores that
                // data for later cached reads.
                var result = await GetAsyncWithCache<InfoResponseList<BankAccount>>("bank/account", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result.data;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetBankAccountAll());
            }
        }

        /// <summary>
        /// Same local, then server, then local pattern as LoadBankAccountListAsync, for
        /// online/payments.
        /// </summary>
        public async Task<List<OnlinePayment>> LoadOnlinePaymentListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetOnlinePaymentAll());
                if (resultLocal != null) return resultLocal;
            }

            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<OnlinePayment>>("online/payments", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result.data;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetOnlinePaymentAll());
            }
        }

        /// <summary>
        /// There is no local copy of EDC payments, so any failure, including a non-2xx reply,
        /// yields an empty list.
        /// </summary>
        public async Task<List<EDCPayment>> LoadEDCPaymentListAsync(bool cachingEnable = true, bool forceSaveCache = false)
        {
            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<EDCPayment>>("edc-payments", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result.data;
            }
            catch (Exception)
            {
                return new List<EDCPayment>();
            }
        }

        /// <summary>
        /// Each provider gets its own cache entry because the escaped provider is part of the path:
        /// "card pay" is sent as card%20pay. A null provider is sent as an empty value. Failures
        /// return an empty InfoResponse.
        /// </summary>
        public async Task<InfoResponse<PaymentGatewaySetting>> LoadPaymentGateWaySettingAsync(string provider, bool cachingEnable = true, bool forceSaveCache = false)
        {
            try
            {
                var result = await GetAsyncWithCache<InfoResponse<PaymentGatewaySetting>>(
                    "payment-gateway/setting?provider=" + Uri.EscapeDataString(provider ?? string.Empty),
                    TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result;
            }
            catch (Exception)
            {
                return new InfoResponse<PaymentGatewaySetting>();
            }
        }

        /// <summary>
        /// Same local, then server, then local pattern, for credit card types.
        /// </summary>
        public async Task<List<CreditCard>> LoadCreditCardTypeListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetCreditCardTypeAll());
                if (resultLocal != null) return resultLocal;
            }

            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<CreditCard>>("credit/card", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result.data;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetCreditCardTypeAll());
            }
        }

        /// <summary>
        /// Same local, then server, then local pattern, for the bank list.
        /// </summary>
        public async Task<List<Bank>> LoadBankListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetBankAll());
                if (resultLocal != null) return resultLocal;
            }
            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<Bank>>("bank", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result.data;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetBankAll());
            }
        }

        /// <summary>
        /// Returns the whole InfoResponseList rather than its data, and an empty one on failure.
        /// There is no local fallback.
        /// </summary>
        public async Task<InfoResponseList<MerchantFeeData>> LoadMerchantFeesAsync(bool cachingEnable = true, bool forceSaveCache = false)
        {
            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<MerchantFeeData>>("merchant-fee", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result;
            }
            catch (Exception)
            {
                return new InfoResponseList<MerchantFeeData>();
            }
        }

        /// <summary>
        /// Same local, then server, then local pattern, for food delivery providers.
        /// </summary>
        public async Task<List<FoodDelivery>> LoadFoodDeliveryListAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetFoodDeliveryAll());
                if (resultLocal != null) return resultLocal;
            }

            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<FoodDelivery>>("food-delivery", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result.data;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetFoodDeliveryAll());
            }
        }

        /// <summary>
        /// Loads only the first page of size products and reports the server's total alongside it.
        /// Offline it returns every local product, or null when ignoreRealm is set. A server
        /// failure falls back the same way, carrying the exception's message.
        /// </summary>
        public async Task<InfoResponseList<Product>> LoadProductWithTotalSize(bool isFetchDataFromServer = true, bool cachingEnable = true, bool ignoreRealm = false, int size = 100, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                if (ignoreRealm) return null;

                var resultLocal = await Task.Run(() => _realmManager.GetProductAll());

                // success is 1 only when the local list has items; the message is the same fixed
                // text either way.
                return new InfoResponseList<Product>
                {
                    success = resultLocal.Count > 0 ? 1 : 0,
                    message = "Can't load product from offline database.",
                    data = resultLocal
                };
            }

            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<Product>>($"product/shop/pagination?page=1&limit={size}", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                // total_page 0, total 0 or null data are each treated as an empty shop: success
                // with an empty list and no total.
                if (result.total_page == 0 || result.total == 0 || result.data == null)
                {
                    return new InfoResponseList<Product>
                    {
                        success = 1,
                        message = "",
                        data = new List<Product>()
                    };
                }

                // Only data and total are copied; total_page and the other reply fields are
                // dropped.
                return new InfoResponseList<Product>
                {
                    success = 1,
                    message = "",
                    data = result.data,
                    total = result.total,
                };
            }
            catch (Exception ex)
            {
                // With ignoreRealm a failure returns null here as well, so callers must treat null
                // as no result.
                if (ignoreRealm) return null;

                var localMessage = ex.Message;
                var resultLocal = await Task.Run(() => _realmManager.GetProductAll());

                return new InfoResponseList<Product>
                {
                    success = resultLocal.Count > 0 ? 1 : 0,
                    message = localMessage,
                    data = resultLocal
                };
            }
        }

        /// <summary>
        /// Requests pages 1 through totalPage, limit products each, all at once, and joins their
        /// data in page order. Cancellation returns an empty success list. Any other failure falls
        /// back to all local products, or to null with ignoreRealm.
        /// </summary>
        public async Task<InfoResponseList<Product>> LoadProductsInParallel(bool isFetchDataFromServer = true, bool cachingEnable = true, bool ignoreRealm = false, double totalPage = 1, int limit = 5000, CancellationTokenSource cancellationToken = null, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                if (ignoreRealm) return null;

                var resultLocal = await Task.Run(() => _realmManager.GetProductAll());
                return new InfoResponseList<Product>
                {
                    success = resultLocal.Count > 0 ? 1 : 0,
                    message = "",
                    data = resultLocal
                };
            }

            try
            {
                var tasks = new List<Task<InfoResponseList<Product>>>();
                // totalPage is a double compared with an int, so a fractional count rounds down:
                // 3.0 sends pages 1 to 3, while 2.5 sends pages 1 and 2.
                for (int i = 1; i <= totalPage; i++)
                {
                    // The caller's token source, if any, reaches every page request, and each page
                    // has its own cache entry.
                    tasks.Add(GetAsyncWithCache<InfoResponseList<Product>>($"product/shop/pagination?page={i}&limit={limit}", TimeSpan.FromMinutes(30), cachingEnable, cancellationToken, forceSaveCache));
                }
                // WhenAll waits for every page. If one fails, the whole load fails and goes to a
                // catch below.
                var results = await Task.WhenAll(tasks);
                // Task.WhenAll returns results in the order the tasks were added, so products stay
                // in page order.
                var allProducts = results.SelectMany(response => response.data);
                return new InfoResponseList<Product>
                {
                    success = 1,
                    message = "",
                    data = allProducts.ToList()
                };
            }
            catch (OperationCanceledException)
            {
                // HttpClient timeouts also arrive as TaskCanceledException, which is an
                // OperationCanceledException. A timed-out page therefore yields an empty success
                // here rather than the local fallback.
                return new InfoResponseList<Product>
                {
                    success = 1,
                    message = "",
                    data = new List<Product>()
                };
            }
            catch (Exception ex)
            {
                if (ignoreRealm) return null;

                var localMessage = ex.Message;
                var resultLocal = await Task.Run(() => _realmManager.GetProductAll());
                return new InfoResponseList<Product>
                {
                    success = resultLocal.Count > 0 ? 1 : 0,
                    message = localMessage ?? "",
                    data = resultLocal
                };
            }
        }

        /// <summary>
        /// Fetches the product pages again under the keys the sale screen loads them by (page 1 of
        /// 100, then pages of 5000 when there are more: the loaders' defaults), past the cache,
        /// and stores each fresh page in the cache. A failed fetch throws, as GetAsyncWithCache
        /// does; the pages already stored stay.
        /// </summary>
        public async Task ReloadProductCachedListAsync()
        {
            var firstPage = await GetAsyncWithCache<InfoResponseList<Product>>("product/shop/pagination?page=1&limit=100", TimeSpan.FromMinutes(30), false, null, true);
            if (firstPage.total > 100)
            {
                var tasks = new List<Task<InfoResponseList<Product>>>();
                // A total of 12000 gives Math.Ceiling(2.4) = 3 requests, pages 1 to 3 of 5000. A
                // total of 100 or less stops after the first page. The 100-item first page and
                // these pages are separate cache keys.
                for (int i = 1; i <= Math.Ceiling(firstPage.total / 5000.0); i++)
                {
                    tasks.Add(GetAsyncWithCache<InfoResponseList<Product>>($"product/shop/pagination?page={i}&limit=5000", TimeSpan.FromMinutes(30), false, null, true));
                }
                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// Walks product pages of 5000 one after another, with an optional search term, type and
        /// out-of-stock flag, until the server's total_page is reached. Each page is a separate
        /// cache entry keyed by all these parameters. Offline or on failure it returns local
        /// products, or null with ignoreRealm.
        /// </summary>
        public async Task<InfoResponseList<Product>> LoadProductsWithPaginationAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, string term = "", bool ignoreRealm = false, string type = "", bool showOutOfStock = false, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                if (ignoreRealm) return null;

                var resultLocal = await Task.Run(() => _realmManager.GetProductAll());

                return new InfoResponseList<Product>
                {
                    success = resultLocal.Count > 0 ? 1 : 0,
                    message = "Can't load product from offline database.",
                    data = resultLocal
                };
            }

            try
            {
                int page = 1;
                int limit = 5000;
                bool fetchCompleted = false;
                List<Product> productList = new List<Product>();

                while (!fetchCompleted)
                {
                    // term is escaped, and a null term is sent as an empty one; type goes in as
                    // given. showOutOfStock is written as True or False.
                    var result = await GetAsyncWithCache<InfoResponseList<Product>>($"product/shop/pagination?page={page}&limit={limit}&term={Uri.EscapeDataString(term ?? string.Empty)}&type={type}&show_out_of_stock={showOutOfStock}", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                    // total_page 0 or null data ends the walk with whatever was gathered so far,
                    // which is nothing on the first page.
                    if (result.total_page == 0 || result.data == null)
                    {
                        fetchCompleted = true;
                    }
                    else
                    {
                        productList.AddRange(result.data);
                        // The stop test is equality with the current page. total_page 3 fetches
                        // pages 1, 2 and 3 and then stops; a reply with total_page 1 stops after
                        // page 1.
                        fetchCompleted = result.total_page == page;
                    }
                    page++;
                }

                return new InfoResponseList<Product>
                {
                    success = 1,
                    message = "",
                    data = productList
                };
            }
            catch (Exception ex)
            {
                if (ignoreRealm) return null;

                var localMessage = ex.Message;
                var resultLocal = await Task.Run(() => _realmManager.GetProductAll());

                return new InfoResponseList<Product>
                {
                    success = resultLocal.Count > 0 ? 1 : 0,
                    message = localMessage ?? "",
                    data = resultLocal
                };
            }
        }

        /// <summary>
        /// The same sequential walk as LoadProductsWithPaginationAsync, over SKU pages of 2000 with
        /// is_find_all=true. The local fallback reads GetSKUShops.
        /// </summary>
        public async Task<InfoResponseList<ProductSKUList>> LoadSkusWithPaginationAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool ignoreRealm = false, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                if (ignoreRealm) return null;

                var resultLocal = await Task.Run(() => _realmManager.GetSKUShops());

                return new InfoResponseList<ProductSKUList>
                {
                    success = resultLocal.Count > 0 ? 1 : 0,
                    message = "",
                    data = resultLocal
                };
            }

            try
            {
                int page = 1;
                int limit = 2000;
                bool fetchCompleted = false;
                List<ProductSKUList> skuList = new List<ProductSKUList>();

                while (!fetchCompleted)
                {
                    var result = await GetAsyncWithCache<InfoResponseList<ProductSKUList>>($"product/attribute/shop?page={page}&limit={limit}&is_find_all=true", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                    if (result.total_page == 0 || result.data == null)
                    {
                        fetchCompleted = true;
                    }
                    else
                    {
                        skuList.AddRange(result.data);
                        fetchCompleted = result.total_page == page;
                    }
                    page++;
                }
 
                return new InfoResponseList<ProductSKUList>
                {
                    success = 1,
                    message = "",
                    data = skuList
                };
            }
            catch (Exception ex)
            {
                if (ignoreRealm) return null;
  
                var localMessage = ex.Message;
                var resultLocal = await Task.Run(() => _realmManager.GetSKUShops());

                return new InfoResponseList<ProductSKUList>
                {
                    success = resultLocal.Count > 0 ? 1 : 0,
                    message = localMessage ?? "",
                    data = resultLocal
                };
            }
        }

        /// <summary>
        /// Unlike most loaders, the offline branch returns the local list even when it is null. A
        /// successful reply with null data returns an empty list rather than null.
        /// </summary>
        public async Task<List<RelationPrice>> LoadProductRelationPriceAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (isFetchDataFromServer)
            {
                try
                {
                    var result = await GetAsyncWithCache<InfoResponseList<RelationPrice>>("product/relation-price", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                    return result.data ?? new List<RelationPrice>();
                }
                catch (Exception)
                {
                    return await Task.Run(() => _realmManager.GetRelationPriceAll());
                }
            }
            else
            {
                var resultLocal = await Task.Run(() => _realmManager.GetRelationPriceAll());
                return resultLocal;
            }
        }
        
        /// <summary>
        /// Same local, then server, then local pattern, for toppings.
        /// </summary>
        public async Task<List<ProductTopping>> LoadProductToppingsAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetProductToppingAll());
                if (resultLocal != null) return resultLocal;
            }

            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<ProductTopping>>("product/topping", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result.data;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetProductToppingAll());
            }
        }

        /// <summary>
        /// Loads attribute data for one product without caching. Any failure returns success 0 with
        /// a fixed Thai message instead of throwing, so callers read success to detect it.
        /// </summary>
        public async Task<InfoResponseList<object>> LoadProductAttributeAsync(string productId)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<object>>($"product/attribute/{productId}");
                return result;
            }
            catch (Exception)
            {
                return new InfoResponseList<object>() { success = 0, message = "สินค้าประเภท SKU จะใช้งานได้เมื่อเชื่อมต่ออินเตอร์เน็ตเท่านั้น!" };
            }
        }

        /// <summary>
        /// Exchange rates are never cached: the online branch calls GetAsync directly, and any
        /// failure returns the local list. Offline returns the local list as is, null included.
        /// </summary>
        public async Task<List<ExchangeRateData>> LoadExchangeRateAsync(bool isFetchDataFromServer)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetExchangeRateAll());
                return resultLocal;
            }

            try
            {
                var result = await GetAsync<InfoResponseList<ExchangeRateData>>("exchange_rate");
                return result.data;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetExchangeRateAll());
            }
        }

        /// <summary>
        /// On the server path a synthetic first category is added, with _id all, the translated All
        /// name and type all. Local results, offline or after a failure, are returned as stored
        /// with nothing inserted.
        /// </summary>
        public async Task<List<Category>> LoadCategoriesAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetCategoryAll());
                if (resultLocal != null) return resultLocal;
            }

            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<Category>>("category", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                // A null reply gives a list holding only the All entry.
                var list = new List<Category>(result == null ? new List<Category>() : result.data);
                list.Insert(0, new Category { _id = "all", name = "All".Translate(), type = "all" }); // Add "All" item
                return list;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetCategoryAll());
            }
        }

        /// <summary>
        /// Same local, then server, then local pattern, for members.
        /// </summary>
        public async Task<List<Member>> LoadMembersAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetMemberAll());
                if (resultLocal != null) return resultLocal;
            }

            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<Member>>("member/all", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result.data;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetMemberAll());
            }
        }

        /// <summary>
        /// Takes the first member the server returns and hands back a copy made by
        /// ObjectCopier.Clone with point_history emptied. An empty reply or any failure returns the
        /// local member with that id, which may be null.
        /// </summary>
        public async Task<Member> LoadMemberByIdAsync(string id)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<Member>>($"member/id/{id}");
                if (result.data != null && result.data.Count > 0)
                {
                    var cloned = Helper.ObjectCopier.Clone(result.data[0]);
                    if (cloned != null && cloned.point_history.Count > 0)
                        cloned.point_history.Clear();
                    return cloned;
                }
                return await Task.Run(() => _realmManager.GetMemberById(id));
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetMemberById(id));
            }
        }

        /// <summary>
        /// Lists branches for switching. A non-2xx reply returns an empty object, but exceptions
        /// are rethrown, with the MediaTypeFormatter case remapped, whereas LoadShopListAsync hides
        /// them.
        /// </summary>
        public async Task<InfoResponseList<Shop>> LoadBranchForSwitchBranchAsync()
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var url = optimizedBaseUrl("switch/branch");
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Get,
                            RequestUri = new Uri(url)
                        };

                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Get, uri = "switch/branch" }) + "\n");

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    return await Task.Run(() => JsonConvert.DeserializeObject<InfoResponseList<Shop>>(jsonResponse, _serializerSettings));
                                }
                                return new InfoResponseList<Shop>();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    throw new Exception("ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที");
                }
                throw;
            }
        }

        /// <summary>
        /// Reads the shop record for the current DBName. Offline it uses the local setting when
        /// present. On the server path a null reply or any failure reads the local setting, and an
        /// empty data list returns null.
        /// </summary>
        public async Task<Shop> LoadShopAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetShopSetting());
                if (resultLocal != null) return resultLocal;
            }

            try
            {
                // With DBName shopA this requests myshop/shopA, cached under
                // myshop/shopA?switchdbname=shopA.
                var result = await GetAsyncWithCache<InfoResponseList<Shop>>($"myshop/{Utility.Instance.SolveNorettings.DBName}", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                if (result != null)
                    return result.data.Count > 0 ? result.data[0] : null;
                else
                    return await Task.Run(() => _realmManager.GetShopSetting());
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetShopSetting());
            }
        }

        /// <summary>
        /// Loads package balances. A 2xx returns success 1 with the server data. A 401 returns
        /// success 0 and code 401 with no data: the server's message if it is exactly session
        /// expired, a fixed Thai text otherwise. Other statuses and any exception return success 0
        /// with the local balance.
        /// </summary>
        public async Task<InfoResponse<UserPackageBalancesData>> LoadUserPackageBalancesAsync()
        {
            var result = new InfoResponse<UserPackageBalancesData> { success = 0 };
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var url = optimizedBaseUrl("user-package/balances");
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Get,
                            RequestUri = new Uri(url)
                        };

                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Get, uri = "user-package/balances" }) + "\n");

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                var jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    var temp = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponse<UserPackageBalancesData>>(jsonResponse, _serializerSettings));
                                    result.success = 1;
                                    result.data = temp.data;
                                    return result;
                                }
                                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    // Logs at most the first 500 characters of the 401 body to the
                                    // static Serilog log.
                                    Serilog.Log.Warning("[RefreshToken] repo: user-package/balances HTTP 401. body={Body}", jsonResponse?.Length > 500 ? jsonResponse.Substring(0, 500) : jsonResponse);
                                    try
                                    {
                                        var errorData = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponseList<object>>(jsonResponse, _serializerSettings));
                                        // Equals is case-sensitive, so Session Expired does not
                                        // match and gets the fixed text.
                                        if (!string.IsNullOrWhiteSpace(errorData.message) && errorData.message.Equals("session expired"))
                                        {
                                            return new InfoResponse<UserPackageBalancesData>
                                            {
                                                code = (int)response.StatusCode,
                                                success = 0,
                                                message = errorData.message
                                            };
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // Ignored
                                    }

                                    // Session expired
                                    return new InfoResponse<UserPackageBalancesData>
                                    {
                                        code = (int)response.StatusCode,
                                        success = 0,
                                        message = "การเชื่อมต่อหมดอายุ กรุณาเข้าสู่ระบบใหม่อีกครั้ง",
                                    };
                                }
                                // Non-2xx statuses other than 401 fall back to local data, with
                                // success still 0.
                                result.data = await Task.Run(() => _realmManager.GetUserPackageBalance());
                                return result;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including a parse failure of a 2xx body, also returns the local
                // balance with success 0.
                result = new InfoResponse<UserPackageBalancesData> { success = 0 };
                result.data = await Task.Run(() => _realmManager.GetUserPackageBalance());
                return result;
            }
        }

        /// <summary>
        /// Loads the signed-in staff record. success is 1 only for data parsed from a 2xx reply,
        /// where the first element of the list is taken. The offline branch, a non-2xx reply and
        /// any exception all return the local staff with success 0.
        /// </summary>
        public async Task<InfoResponse<Staff>> LoadStaffAsync(bool isFetchDataFromServer)
        {
            if (!isFetchDataFromServer)
            {
                var result = new InfoResponse<Staff> { success = 0 };
                result.data = await Task.Run(() => _realmManager.GetStaff());
                return result;
            }

            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var url = optimizedBaseUrl("staff/me");
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Get,
                            RequestUri = new Uri(url)
                        };

                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Get, uri = "staff/me" }) + "\n");

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                var result = new InfoResponse<Staff> { success = 0 };
                                string jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    var temp = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponseList<Staff>>(jsonResponse, _serializerSettings));
                                    result.success = 1;
                                    // An empty list makes temp.data[0] throw, which the catch
                                    // below turns into the local fallback.
                                    result.data = temp.data[0];
                                    return result;
                                }
                                else
                                {
                                    result.data = await Task.Run(() => _realmManager.GetStaff());
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                var result = new InfoResponse<Staff> { success = 0 };
                result.data = await Task.Run(() => _realmManager.GetStaff());
                return result;
            }
        }

        /// <summary>
        /// Lists staff with show_pin_code=true. Offline returns an empty list without any local
        /// read, and non-2xx replies and exceptions also return an empty list.
        /// </summary>
        public async Task<List<Staff>> LoadStaffListAsync(bool isFetchDataFromServer)
        {
            string jsonResponse;
            if (!isFetchDataFromServer) return new List<Staff>();

            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var url = optimizedBaseUrl("staff?show_pin_code=true");
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Get,
                            RequestUri = new Uri(url)
                        };

                        // Only the path and its query flag are logged, never the reply, so the
                        // returned PIN codes stay out of the activity file.
                        WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Get, uri = "staff?show_pin_code=true" }) + "\n");

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    var temp = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponseList<Staff>>(jsonResponse, _serializerSettings));
                                    return temp.data;
                                }
                                return new List<Staff>();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return new List<Staff>();
            }
        }

        public async Task<InfoResponseList<StaffForChangeBranch>> LoadStaffByIdAsync(string staffId)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<StaffForChangeBranch>>($"staff/id/{staffId}");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Posts the daily product sales report request. The body holds both cashregister, fixed to
        /// product_all, and cashRegister from the argument; Json.NET writes each under its own
        /// name, so the server receives both keys. savelogFile false keeps the body out of the
        /// activity file.
        /// </summary>
        public async Task<InfoResponseList<ReportSaleProduct>> LoadReportSaleProductDailyListAsync(string startDate, string endDate, string cashRegister, bool isSaleRevenue = true)
        {
            try
            {
                var body = new { startDate, endDate, cashregister = "product_all", categoryType = "", debt = true, cashRegister = cashRegister, isSaleRevenue };
                var result = await PostAsync<InfoResponseList<ReportSaleProduct>>("report/sale/day", body, false, false);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Requests every active promotion, buffet ones included, with the same local, then server,
        /// then local pattern.
        /// </summary>
        public async Task<List<Promotion>> LoadPromotionsForShopAsync(bool isFetchDataFromServer = true, bool cachingEnable = true, bool forceSaveCache = false)
        {
            if (!isFetchDataFromServer)
            {
                var resultLocal = await Task.Run(() => _realmManager.GetPromotionAll());
                if (resultLocal != null) return resultLocal;
            }

            try
            {
                var result = await GetAsyncWithCache<InfoResponseList<Promotion>>("promotion/for/shop?is_all_active=true&include_promotion_buffet=true", TimeSpan.FromMinutes(30), cachingEnable, null, forceSaveCache);
                return result.data;
            }
            catch (Exception)
            {
                return await Task.Run(() => _realmManager.GetPromotionAll());
            }
        }

        /// <summary>
        /// Fetches pending-payment data for memberId, read as TaxInvoice records; errors reach the
        /// caller.
        /// </summary>
        public async Task<InfoResponseList<TaxInvoice>> LoadDataMemberByIdAsync(string memberId)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<TaxInvoice>>($"on/member/pending_payment/{memberId}");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<CreateMember> LoadDataForCreateMemberAsync()
        {
            try
            {
                var result = await GetAsync<InfoResponse<CreateMember>>("member/create/data");
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<MemberTag>> LoadMemberTagListAsync()
        {
            try
            {
                var result = await GetAsync<InfoResponse<List<MemberTag>>>("member/tags");
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Country names are requested with the en path segment. The province, district and
        /// sub-district lookups below use th and pass their ids unescaped.
        /// </summary>
        public async Task<List<Country>> LoadCountryAllAsync()
        {
            try
            {
                var result = await GetAsync<InfoResponseList<Country>>($"countries/all/en");
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<Province>> LoadProvinceByIdAsync(string idCountry)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<Province>>($"provinces/th/{idCountry}");
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<District>> LoadDistrictListAsync(string _provinceId)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<District>>($"district/th/{_provinceId}");
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<SubDistrict>> LoadSubDistrictByDistrictIdAsync(string idDistrict)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<SubDistrict>>($"sub-district/th/{idDistrict}");
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns true when the server lists at least one record for the number; the number goes
        /// into the path as given.
        /// </summary>
        public async Task<bool> CheckMemberPhoneNumberAsync(string phonenumber)
        {
            try
            {
                var result = await GetAsync<InfoResponse<List<object>>>($"member/phonenumber/{phonenumber}");
                return result.data.Count > 0;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<Courier>> LoadCourierListAsync()
        {
            try
            {
                var result = await GetAsync<InfoResponseList<Courier>>("couriers");
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A PUT through PutAsync whose reply body is discarded.
        /// </summary>
        public async Task UpdateShippingInfoOfTransactionAsync(object shippingInfomationData)
        {
            try
            {
                await PutAsync<object>("transaction/shipping/info", shippingInfomationData);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task UpdateShippingInfoStatusAsync(ShippingInfomationData shippingInfomation)
        {
            try
            {
                await PutAsync<object>("shipping/info/status", shippingInfomation);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Query parameters come from config's properties through GetAsyncWithParamsAsync.
        /// </summary>
        public async Task<InfoResponseList<ShoppingCart>> LoadShoppingCartWithPaginationAsync(QueryShoppingCartPagination config)
        {
            try
            {
                var result = await GetAsyncWithParamsAsync<InfoResponseList<ShoppingCart>>("shopping-carts", config);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// date goes into the query unescaped, as given.
        /// </summary>
        public async Task<InfoResponse<ShoppingCartTotalSales>> LoadTotalSalesShoppingCardPerDayAsync(string date)
        {
            try
            {
                var result = await GetAsync<InfoResponse<ShoppingCartTotalSales>>($"shopping-carts/sales/day?date={date}");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends only the new status; the order code is part of the path.
        /// </summary>
        public async Task<InfoResponseList<ShoppingCart>> UpdateStatusShoppingCartByOrderCodeAsync(string orderCode, string status)
        {
            try
            {
                var result = await PutAsync<InfoResponseList<ShoppingCart>>($"shopping-carts/{orderCode}/status", new { status });
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// savelogFile false keeps the pagination body out of the activity file.
        /// </summary>
        public async Task<InfoResponseList<TransactionHistory>> LoadTransactionOfShippingWithPaginationAsync(PaginationConfig config)
        {
            try
            {
                var result = await PostAsync<InfoResponseList<TransactionHistory>>("transaction/shipping/pagination", config, false, false);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<Member>> PostCreateMemberAsync(Member member)
        {
            try
            {
                var result = await PostAsync<InfoResponseList<Member>>($"member", member, false, true);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Turns on member credit: days goes out as member_credit and paymentLimit as
        /// payment_limit.
        /// </summary>
        public async Task<InfoResponse<EnableMemberCreditData>> EnableMemberCreditAsync(string memberId, int days, double paymentLimit)
        {
            try
            {
                var body = new EnableMemberCreditRequestData()
                {
                    member_credit = days,
                    payment_limit = paymentLimit
                };
                var result = await PutAsync<InfoResponse<EnableMemberCreditData>>($"member/{memberId}/credit", body);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Picks the path by term. Without a term, only page and limit follow the dates; with one,
        /// the escaped term comes first, so a b gives ?term=a%20b&amp;page=1&amp;limit=20. Dates go
        /// into the path unescaped.
        /// </summary>
        public async Task<InfoResponseList<TransactionHistory>> LoadTransactionHistoryListAsync(string term, string startDate, string endDate, PaginationConfig config)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(term))
                {
                    var result = await GetAsync<InfoResponseList<TransactionHistory>>($"transaction/optimize/duration/{startDate}/{endDate}?page={config.page}&limit={config.limit}");
                    return result;
                }
                else
                {
                    var result = await GetAsync<InfoResponseList<TransactionHistory>>($"transaction/optimize/duration/{startDate}/{endDate}?term={Uri.EscapeDataString(term)}&page={config.page}&limit={config.limit}");
                    return result;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<List<TaxInvoiceAbbreviateData>> LoadTaxAbbreviateByIdAsync(string _id)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<TaxInvoiceAbbreviateData>>($"/taxinvoice/abbreviate/id/{_id}");
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The path matches PutAsync's cancellation exemption, so a 400 here throws the server's
        /// own message rather than the fixed text.
        /// </summary>
        public async Task<List<TaxInvoiceAbbreviateData>> CancelTaxinvoiceAbbreviate(string taxInvoiceAbbId, CancelBillRequest request)
        {
            try
            {
                var result = await PutAsync<InfoResponseList<TaxInvoiceAbbreviateData>>($"tax/abbreviate/{taxInvoiceAbbId}/cancellation", request);
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// clock_schedule/round is a clock_schedule path, so PostAsync logs failures to both files.
        /// This method then hides the error and returns success 0.
        /// </summary>
        public async Task<InfoResponseList<ClockSchedule>> LoadRoundClockScheduleAsync(ClockSchedule clockSchedule)
        {
            try
            {
                var result = await PostAsync<InfoResponseList<ClockSchedule>>("clock_schedule/round", clockSchedule, false, false);
                return result;
            }
            catch (Exception)
            {
                var result = new InfoResponseList<ClockSchedule> { success = 0 };
                return result;
            }
        }

        /// <summary>
        /// Wraps the schedule and register id in one body. Failures are logged by PostAsync's
        /// clock_schedule handling and then rethrown.
        /// </summary>
        public async Task<InfoResponseList<ClockSchedule>> CreateClockScheduleAsync(ClockSchedule clockSchedule, string cashRegisterID)
        {
            try
            {
                var result = await PostAsync<InfoResponseList<ClockSchedule>>("clock_schedule", new
                {
                    clockSchedule = clockSchedule,
                    cashRegisterID = cashRegisterID
                }, false, true);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// PutAsync's clock_schedule handling logs failures to both files before they reach the
        /// caller.
        /// </summary>
        public async Task<InfoResponseList<ClockSchedule>> UpdateClockScheduleAsync(ClockSchedule clockSchedule)
        {
            try
            {
                var result = await PutAsync<InfoResponseList<ClockSchedule>>("clock_schedule", clockSchedule);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// isSaleRevenue becomes the literal true or false in the query.
        /// </summary>
        public async Task<InfoResponse<SummaryClockSchedule>> LoadSummaryClockScheduleAsync(string id, bool isSaleRevenue)
        {
            try
            {
                var is_sale_revenue = isSaleRevenue ? "true" : "false";
                var result = await GetAsync<InfoResponse<SummaryClockSchedule>>($"report/clock_schedule/{id}" + "?is_sale_revenue=" + is_sale_revenue);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// note and the returned segment go in the body; the id is in the path.
        /// </summary>
        public async Task<InfoResponseList<object>> CancelTaxInvoiceAsync(string taxInvoiceId, SegmentDetail retureSegment, string note)
        {
            try
            {
                var result = await PutAsync<InfoResponseList<object>>($"tax/invoice/{taxInvoiceId}/cancellation", new { note = note, segment = retureSegment });
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<InstallmentData>> LoadInstallmentsByTransactionIdAsync(string id)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<InstallmentData>>($"payment/installment/{id}");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<ReceiptHistoryItem>> LoadReceiptsByTransactionIdAsync(string transactionId)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<ReceiptHistoryItem>>($"receipt/transaction/{transactionId}");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<ReceiptInvoiceExcludeTransaction>> GetReceiptInvoiceByID(string id)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<ReceiptInvoiceExcludeTransaction>>($"receipt/id/{id}");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<TaxInvoice>> GetTaxInvoiceByID(string id)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<TaxInvoice>>($"tax/invoice/id/{id}");
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same body shape as CancelTaxInvoiceAsync, on the delivery invoice path.
        /// </summary>
        public async Task<InfoResponseList<object>> CancelDeliveryInvoiceAsync(string deliveryId, SegmentDetail retureSegment, string note)
        {
            try
            {
                var result = await PutAsync<InfoResponseList<object>>($"delivery/invoice/{deliveryId}/cancellation", new { note = note, segment = retureSegment });
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the first transaction; an empty data list throws from the index.
        /// </summary>
        public async Task<TransactionData> LoadTransactionByIDAsync(string id)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<TransactionData>>($"transaction/id/{id}");
                return result.data[0];
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same endpoint as LoadTransactionByIDAsync, read as TransactionHistory instead.
        /// </summary>
        public async Task<TransactionHistory> LoadTransactionHistoryByIDAsync(string id)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<TransactionHistory>>($"transaction/id/{id}");
                return result.data[0];
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Passes longTimeout, so the request gets PostAsync's one-minute bound.
        /// </summary>
        public async Task<TaxInvoice> CreateTaxInvoiceAsync(string taxInvoiceAbbId, string memberId, int memberCreditType)
        {
            try
            {
                var body = new
                {
                    memberId,
                    memberCreditType
                };
                var result = await PostAsync<InfoResponseList<TaxInvoice>>($"tax/invoice/{taxInvoiceAbbId}/tax-invoice-abbreviate", body, true, true);
                return result.data[0];
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Extracts a server-side error identifier (e.g. {"success":false, "errorCode":"REQUEST_ID_IN_PROGRESS"})
        /// from a raw JSON response. Returns null when absent or unparseable.
        /// </summary>
        private static string ReadErrorCode(string json)
        {
            try
            {
                var token = JObject.Parse(json)["errorCode"];
                return token != null && token.Type == JTokenType.String ? (string)token : null;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// True only for 409 with errorCode REQUEST_ID_IN_PROGRESS. Any other 409 is not treated as
        /// in progress.
        /// </summary>
        private static bool IsRequestInProgress(HttpStatusCode status, string json)
        {
            return status == HttpStatusCode.Conflict && ReadErrorCode(json) == "REQUEST_ID_IN_PROGRESS";
        }

        /// <summary>
        /// Polls what the server recorded for requestId and maps it to a RequestIdStatusAttempt.
        /// not_found and processing pass through; completed and error carry the stored reply body
        /// parsed as T and its status code. Everything else, including non-200 replies and any
        /// exception, becomes Unavailable. It never throws.
        /// </summary>
        public async Task<RequestIdStatusAttempt<T>> GetRequestIdStatusAsync<T>(string requestId)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        // Short-lived poll: hard-cap the request timeout at 15s so a stalled TCP/TLS
                        // handshake fails fast and the caller keeps polling instead of freezing the
                        // UI spinner. Applies to both the base HttpClient.Timeout and the per-request
                        // timeout set below.
                        client.Timeout = RequestIdStatusTimeout;
                        var u = optimizedBaseUrl("request-id/" + Uri.EscapeDataString(requestId));
                        var request = new HttpRequestMessage(HttpMethod.Get, u);
                        request.SetRequestId(requestId);
                        request.SetTimeout(RequestIdStatusTimeout);
                        // A poll GET is transient; letting the 401-retry reuse its CancellationToken.None / no-CT
                        // overloads can stretch a poll well past 15s on a stale session.
                        request.SetSkipProactiveRefresh(true);

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();
                                // A 1200-character body is logged as its first 500 characters
                                // followed by ...(1200 chars).
                                WriteActivityInfo($"GET request-id/{requestId} => status: {(int)response.StatusCode}, body: {(jsonResponse == null ? "" : (jsonResponse.Length <= 500 ? jsonResponse : jsonResponse.Substring(0, 500) + "...(" + jsonResponse.Length + " chars)"))}");
                                // Only 200 is accepted; any other 2xx is Unavailable too.
                                if (response.StatusCode != HttpStatusCode.OK)
                                    return RequestIdStatusAttempt<T>.Unavailable();

                                var dataToken = JObject.Parse(jsonResponse)["data"] as JObject;
                                // An absent data object or an absent status goes to the default
                                // case.
                                var status = dataToken == null ? null : (string)dataToken["status"];
                                switch (status)
                                {
                                    case "not_found":
                                        return RequestIdStatusAttempt<T>.NotFound();
                                    case "processing":
                                        return RequestIdStatusAttempt<T>.Processing();
                                    case "completed":
                                    case "error":
                                        // status_code is used only when it is a JSON integer,
                                        // otherwise 0. For example,
                                        // {"status":"completed","status_code":201,"body":{...}}
                                        // gives Completed(body, 201).
                                        var statusCode = dataToken["status_code"] != null && dataToken["status_code"].Type == JTokenType.Integer ? (int)dataToken["status_code"] : 0;
                                        var bodyToken = dataToken["body"];
                                        // A stored body that is absent or not a JSON object cannot
                                        // be turned into T, so the attempt is Unavailable rather
                                        // than a result with no body.
                                        if (bodyToken == null || bodyToken.Type != JTokenType.Object)
                                            return RequestIdStatusAttempt<T>.Unavailable();
                                        var innerBody = await Task.Run(() => JsonConvert.DeserializeObject<T>(bodyToken.ToString(), _serializerSettings));
                                        // The shared settings can yield null for an unreadable
                                        // body; that also reports Unavailable.
                                        if (innerBody == null)
                                            return RequestIdStatusAttempt<T>.Unavailable();
                                        return status == "completed"
                                            ? RequestIdStatusAttempt<T>.Completed(innerBody, statusCode)
                                            : RequestIdStatusAttempt<T>.Error(innerBody, statusCode);
                                    default:
                                        return RequestIdStatusAttempt<T>.Unavailable();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                WriteActivityInfo($"GetRequestIdStatusAsync {requestId} => {exception.Message}");
                return RequestIdStatusAttempt<T>.Unavailable();
            }
        }

        /// <summary>
        /// Posts a cash sale and reports every outcome in the returned object instead of throwing.
        /// A 2xx returns the parsed reply. Other statuses return code, the server's message and
        /// isRequestInProgress. Any exception returns its message, with isOutcomeUnknown set when a
        /// requestId was given.
        /// </summary>
        public async Task<InfoResponseList<TransactionData>> SendTransactionForCashAsync(TransactionData transaction, TimeSpan? timeout = null, string requestId = null)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        // Use provided timeout or default to the global DefaultTimeout.
                        client.Timeout = timeout ?? DefaultTimeout;
                        var u = optimizedBaseUrl("transaction/sell-for-cash");
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Post,
                            RequestUri = new Uri(u),
                            Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(transaction), Encoding.UTF8, "application/json")
                        };

                        // A caller-bounded short deadline is a transient poll-style request: letting the 401
                        // retry reuse its CancellationToken.None / no-CT overload can stretch it past its
                        // bound. Only short-bounded calls are marked — the default (no timeout
                        // passed) request must keep proactive token refresh.
                        if (timeout != null)
                            request.SetSkipProactiveRefresh(true);

                        // A request id is attached only when one is passed. Without it, the
                        // conflict and outcome-unknown flags below stay false.
                        if (!string.IsNullOrEmpty(requestId))
                            request.SetRequestId(requestId);

                        // The transaction goes through SaveActivityLog, where its staff, member
                        // and transaction keys are reduced before writing.
                        SaveActivityLog(HttpMethod.Post, "transaction/sell-for-cash", transaction);

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                var result = new InfoResponseList<TransactionData>();
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    result = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponseList<TransactionData>>(jsonResponse, _serializerSettings));
                                    return result;
                                }
                                else
                                {
                                    // code holds the HTTP status of a failed reply; a successful
                                    // reply leaves code as the server sent it.
                                    result.code = (int)response.StatusCode;
                                    // isRequestInProgress needs all three: a requestId, status
                                    // 409, and errorCode REQUEST_ID_IN_PROGRESS in the body.
                                    result.isRequestInProgress = !string.IsNullOrEmpty(requestId) && IsRequestInProgress(response.StatusCode, jsonResponse);
                                    // A body whose message cannot be read leaves message empty;
                                    // code still reports the status.
                                    try
                                    {
                                        var temp = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponseList<object>>(jsonResponse, _serializerSettings));
                                        result.message = temp.message;
                                    }
                                    catch (Exception) { }
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Once a requestId was given, isOutcomeUnknown is set for any exception, whether
                // the failure came before sending or while waiting for the reply. It says only
                // that this call cannot tell what the server did.
                var isOutcomeUnknown = !string.IsNullOrEmpty(requestId);
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    return new InfoResponseList<TransactionData>
                    {
                        message = "ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที",
                        isOutcomeUnknown = isOutcomeUnknown
                    };
                }
                return new InfoResponseList<TransactionData>
                {
                    message = ex.Message,
                    isOutcomeUnknown = isOutcomeUnknown
                };
            }
        }

        /// <summary>
        /// Same flow as SendTransactionForCashAsync, for credit sales, except that a failed reply
        /// carries only code and isRequestInProgress, not the server's message.
        /// </summary>
        public async Task<InfoResponse<SellOnCreditData>> SendTransactionForSellOnCreditAsync(TransactionData transaction, TimeSpan? timeout = null, string requestId = null)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        // Use provided timeout or default to the global DefaultTimeout.
                        client.Timeout = timeout ?? DefaultTimeout;
                        var u = optimizedBaseUrl("transaction/sell-on-credit");
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Post,
                            RequestUri = new Uri(u),
                            Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(transaction), Encoding.UTF8, "application/json")
                        };

                        // A caller-bounded short deadline is a transient poll-style request: letting the 401
                        // retry reuse its CancellationToken.None / no-CT overload can stretch it past its
                        // bound. Only short-bounded calls are marked — the default (no timeout
                        // passed) request must keep proactive token refresh.
                        if (timeout != null)
                            request.SetSkipProactiveRefresh(true);

                        if (!string.IsNullOrEmpty(requestId))
                            request.SetRequestId(requestId);

                        SaveActivityLog(HttpMethod.Post, "transaction/sell-on-credit", transaction);

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                var result = new InfoResponse<SellOnCreditData>();
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    result = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponse<SellOnCreditData>>(jsonResponse, _serializerSettings));
                                    return result;
                                }
                                else
                                {
                                    result.code = (int)response.StatusCode;
                                    result.isRequestInProgress = !string.IsNullOrEmpty(requestId) && IsRequestInProgress(response.StatusCode, jsonResponse);
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var isOutcomeUnknown = !string.IsNullOrEmpty(requestId);
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    return new InfoResponse<SellOnCreditData>
                    {
                        message = "ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที",
                        isOutcomeUnknown = isOutcomeUnknown
                    };
                }
                return new InfoResponse<SellOnCreditData>
                {
                    message = ex.Message,
                    isOutcomeUnknown = isOutcomeUnknown
                };
            }
        }

        /// <summary>
        /// Posts payment segments against deliveryId with a one-minute bound set on both client and
        /// request. Outcomes come back in the result, never as exceptions: 460 maps to the
        /// translated DialogConfirmPackageLimit text, and other failures carry the server's
        /// message.
        /// </summary>
        public async Task<InfoResponse<PaymentSellOnCreditData>> SendPaymentSellOnCreditAsync(string deliveryId, List<SegmentDetail> segments, string requestId = null)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var timeout = TimeSpan.FromMinutes(1);
                        client.Timeout = timeout;
                        // deliveryId is placed in the path unescaped.
                        var url = "payment/" + deliveryId + "/sell-on-credit";
                        var body = new { segments };
                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Post,
                            RequestUri = new Uri(optimizedBaseUrl(url)),
                            Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
                        };
                        request.SetTimeout(timeout);

                        if (!string.IsNullOrEmpty(requestId))
                            request.SetRequestId(requestId);

                        SaveActivityLog(HttpMethod.Post, url, body);

                        using (var response = await client.SendAsync(request, cts.Token))
                        {
                            using (var content = response.Content)
                            {
                                jsonResponse = await content.ReadAsStringAsync();

                                if (response.IsSuccessStatusCode)
                                {
                                    var result = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponse<PaymentSellOnCreditData>>(jsonResponse, _serializerSettings));
                                    return result;
                                }
                                else
                                {
                                    var result = new InfoResponse<PaymentSellOnCreditData>
                                    {
                                        code = (int)response.StatusCode,
                                        isRequestInProgress = !string.IsNullOrEmpty(requestId) && IsRequestInProgress(response.StatusCode, jsonResponse)
                                    };
                                    if (response.StatusCode == (HttpStatusCode)460)
                                    {
                                        result.message = "DialogConfirmPackageLimit".Translate();
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // A body that cannot be read, or reads as null, leaves
                                            // message null; code still reports the status.
                                            result.message = JsonConvert.DeserializeObject<InfoResponse<object>>(jsonResponse, _serializerSettings)?.message;
                                        }
                                        catch (Exception) { }
                                    }
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var isOutcomeUnknown = !string.IsNullOrEmpty(requestId);
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    return new InfoResponse<PaymentSellOnCreditData>
                    {
                        message = "ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที",
                        isOutcomeUnknown = isOutcomeUnknown
                    };
                }
                return new InfoResponse<PaymentSellOnCreditData>
                {
                    message = ex.Message,
                    isOutcomeUnknown = isOutcomeUnknown
                };
            }
        }

        /// <summary>
        /// Sends an offline transaction to the log endpoint and ignores both the reply and every
        /// error. Unlike the sale posts, it writes no activity entry.
        /// </summary>
        public async Task SendLogTransactionOfflineAsync(TransactionData transaction)
        {
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        var u = optimizedBaseUrl("log/transaction-offline");

                        var request = new HttpRequestMessage
                        {
                            Method = HttpMethod.Post,
                            RequestUri = new Uri(u),
                            Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(transaction), Encoding.UTF8, "application/json")
                        };

                        // The response is disposed at once; its status is never looked at.
                        using (var response = await client.SendAsync(request, cts.Token))
                        { }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uploads many transactions in one body; savelogFile false writes only the method and
        /// path.
        /// </summary>
        public async Task<InfoResponseList<TransactionData>> SendTransactionListAsync(List<TransactionData> transactions)
        {
            try
            {
                var result = await PostAsync<InfoResponseList<TransactionData>>("transaction/sync-offline", new { transactions }, false, false);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<DeliveryInvoice> LoadDeliveryTaxInvoiceByIDAsync(string id)
        {
            try
            {
                var result = await GetAsync<InfoResponseList<DeliveryInvoice>>($"delivery/invoice/id/{id}");
                return result.data[0];
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<TaxInvoiceUsingTransactionHistory>> LoadSellOnCreditListAsync(PaginationConfig config)
        {
            try
            {
                // Passes longTimeout for the one-minute bound and keeps the pagination body out of
                // the log.
                var result = await PostAsync<InfoResponseList<TaxInvoiceUsingTransactionHistory>>("sell/on/credit/pagination", config, true, false);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<CashDrawerHistoryForServer>> SendCashDrawerHistoryAsync(CashDrawerHistory cashDrawerHistory)
        {
            try
            {
                // Builds the server form of one cash-drawer record. staff is stored as JSON text
                // and parsed back here; a blank value sends an empty Staff.
                var body = new CashDrawerHistoryForServer()
                {
                    timestamp = cashDrawerHistory.timestamp,
                    staff = !string.IsNullOrWhiteSpace(cashDrawerHistory.staff) ? Utility.Instance.DeserializeObject<Staff>(cashDrawerHistory.staff) : new Staff(),
                    status = cashDrawerHistory.status,
                    cash = cashDrawerHistory.cash,
                    note = cashDrawerHistory.note,
                };
                var result = await PostAsync<InfoResponseList<CashDrawerHistoryForServer>>("open/cashdrawer", body, false, true);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<CashDrawerHistoryForServer>> SendCashDrawerHistoriesAsync(List<CashDrawerHistory> cashDrawerHistories)
        {
            try
            {
                // Applies the same conversion to each record and sends them together under
                // transactions.
                var body = cashDrawerHistories.Select(item => new CashDrawerHistoryForServer
                {
                    timestamp = item.timestamp,
                    staff = !string.IsNullOrWhiteSpace(item.staff) ? Utility.Instance.DeserializeObject<Staff>(item.staff) : new Staff(),
                    status = item.status,
                    cash = item.cash,
                    note = item.note,
                })
                .ToList();
                var result = await PostAsync<InfoResponseList<CashDrawerHistoryForServer>>("open/cashdrawer/native", new { transactions = body }, false, true);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<object>> UpdateShopSettingAsync(Shop shop)
        {
            try
            {
                // Sends the whole Shop object as the body.
                var result = await PutAsync<InfoResponseList<object>>("myshop", shop);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponseList<object>> UpdatePrintingTemplateAsync(Shop shop)
        {
            try
            {
                // Sends only _id and printing_template, not the rest of the shop.
                var result = await PutAsync<InfoResponseList<object>>("myshop/printing_template", new
                {
                    _id = shop._id,
                    printing_template = shop.printing_template
                });
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<ShopCurrency> LoadShopCurrencyAsync(bool isFetchDataFromServer, string dbname)
        {
            // Offline returns null without reading local data. A server failure or an empty data
            // list also returns null.
            if (!isFetchDataFromServer) return null;

            try
            {
                var result = await GetAsync<InfoResponseList<ShopCurrency>>($"myshop/{dbname}/currency");
                return result.data[0];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<InfoResponse<object>> VerifyStaffCodeAndPinCodeAsync(string staffCode, string pinCode)
        {
            try
            {
                // savelogFile is false, so the activity log records the url without its query,
                // and pin_code stays out of it.
                var result = await GetAsync<InfoResponse<object>>($"staff/verify-staff?staff_code={Uri.EscapeDataString(staffCode)}&pin_code={Uri.EscapeDataString(pinCode)}", false);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InfoResponse<object>> VerifyPinCodeAsync(string staffId, string pinCode)
        {
            try
            {
                // savelogFile false makes SaveActivityLog write only the method and path, so the
                // PIN in the body never reaches the activity file.
                var result = await PostAsync<InfoResponse<object>>($"staff/{staffId}/verify-pin-code", new {pin_code = pinCode}, false, false);
                return result;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// No top-text check is made here, so ignoreCheckTopText has nothing to skip.
        /// </summary>
        public async Task<PauseSale> DeleteSomeOrderInPauseSaleAsync(PauseSale pauseSale, bool isRestaurantMode = false, bool ignoreCheckTopText = false)
        {
            try
            {
                // The caller's pauseSale is changed in place before sending: the mode flag and the
                // selected cash register are written onto it and stay set after the call.
                pauseSale.from_restaurant_mode = isRestaurantMode;
                pauseSale.cash_register = Utility.Instance.SolveNorettings.SelectedCashRegister;
                var result = await PostAsync<InfoResponseList<PauseSale>>("pause-sale/delete-some-orders", pauseSale, false, true);
                return result.data[0];
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<PauseSale> DeletePauseSaleAsync(PauseSale pauseSale, bool isRestaurantMode = false)
        {
            try
            {
                // As in DeleteSomeOrderInPauseSaleAsync, the caller's object keeps the mode and
                // register written here.
                pauseSale.from_restaurant_mode = isRestaurantMode;
                pauseSale.cash_register = Utility.Instance.SolveNorettings.SelectedCashRegister;
                var result = await PostAsync<InfoResponseList<PauseSale>>("pause-sale/delete", pauseSale, false, true);
                return result.data[0];
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<PauseSale> MovePauseSaleAsync(PauseSale pauseSale, string toTableName, bool isRestaurantMode = false)
        {
            try
            {
                pauseSale.from_restaurant_mode = isRestaurantMode;
                pauseSale.cash_register = Utility.Instance.SolveNorettings.SelectedCashRegister;
                // Besides the mode and register, target_table is set to the destination name on
                // the caller's object.
                pauseSale.target_table = toTableName;
                var result = await PostAsync<InfoResponseList<PauseSale>>("pause-sale/move-table", pauseSale, false, true);
                return result.data[0];
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<CashRegister> LoadCashRegisterByIDAsync(string id)
        {
            try
            {
                // Returns null on any failure, including an empty data list.
                var result = await GetAsync<InfoResponseList<CashRegister>>($"cash/register/{id}");
                return result.data[0];
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<AutoFillAddress> UtilityAddressParserAsync(string address)
        {
            try
            {
                // Returns the first parsed address; errors, including an empty list, propagate.
                var result = await PostAsync<InfoResponseList<AutoFillAddress>>("utility/address-parser", new { address }, false, true);
                return result.data[0];
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Looks up a taxpayer by id with no try block, so errors reach the caller. A 404 with a
        /// JSON-object body means not found and returns null; a 404 with any other body is treated
        /// as a failure. No activity entry is written.
        /// </summary>
        public async Task<TaxpayerData> GetTaxpayerByTaxIdAsync(string taxId)
        {
            using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
            {
                var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(optimizedBaseUrl("utility/taxpayer/" + Uri.EscapeDataString(taxId)))
                };
                request.SetTimeout(DefaultTimeout);

                // No token source is passed, so the timeout set on the request is the only bound.
                using (var response = await client.SendAsync(request))
                {
                    using (var content = response.Content)
                    {
                        var jsonResponse = await content.ReadAsStringAsync();
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            // A 404 with body {"message":"none"} returns null. A 404 with an HTML
                            // page continues to the failure path and throws HTTP 404, because such
                            // a body yields no message.
                            var trimmed = (jsonResponse ?? "").TrimStart();
                            if (trimmed.StartsWith("{")) return null;
                        }

                        if (response.IsSuccessStatusCode)
                        {
                            var result = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponse<TaxpayerData>>(jsonResponse, _serializerSettings));
                            return result?.data;
                        }

                        string msg = "";
                        try
                        {
                            var err = JsonConvert.DeserializeObject<InfoResponse<object>>(jsonResponse, _serializerSettings);
                            if (err != null && !string.IsNullOrWhiteSpace(err.message)) msg = err.message;
                        }
                        catch (Exception) { }
                        // The thrown text is the server's message when it can be read, else HTTP
                        // followed by the numeric status.
                        throw new Exception(string.IsNullOrWhiteSpace(msg) ? "HTTP " + (int)response.StatusCode : msg);
                    }
                }
            }
        }

        public async Task<QRCodeKbankData> LoadQRCodeKbank(string amount)
        {
            try
            {
                // Requests a THB QR payment for amount. A 400 on this path passes the server's
                // message through PostAsync's gateway exemption.
                var result = await PostAsync<InfoResponse<QRCodeKbankData>>("payment-gateway/kbank/qrcode/generate", new
                {
                    amount,
                    currencyType = "3",
                    currencyCode = "THB"
                }, false, true);
                return result.data;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<InquiryQRCodeKbankData> InquiryQRCodeKbank(string partnerTxnUid)
        {
            try
            {
                // Queries a QR payment by partner transaction id; the catch only rethrows.
                var result = await PostAsync<InfoResponse<InquiryQRCodeKbankData>>("payment-gateway/kbank/qrcode/inquiry", new
                {
                    partnerTxnUid
                }, false, true);
                return result.data;
            }
            catch (Exception) { throw; }
        }

        public async Task<InquiryQRCodeKbankData> CancelQRCodeKbank(string partnerTxnUid)
        {
            try
            {
                var result = await PostAsync<InfoResponse<InquiryQRCodeKbankData>>("payment-gateway/kbank/qrcode/cancel", new
                {
                    partnerTxnUid
                }, false, true);
                return result.data;
            }
            catch (Exception) { throw; }
        }

        public Task<BeamQrResponse> BeamQrGenerateAsync(BeamQrGenerateRequest request)
        {
            // This and the next four QR calls return PostAsync's task directly. Exceptions,
            // including the server message passed through on a 400 by the gateway exemption,
            // surface when the caller awaits.
            return PostAsync<BeamQrResponse>("payment-gateway/beam/qrcode/generate", request, false, true);
        }

        public Task<BeamQrResponse> BeamQrInquiryAsync(string chargeId)
        {
            return PostAsync<BeamQrResponse>("payment-gateway/beam/qrcode/inquiry", new BeamQrChargeRequest { chargeId = chargeId }, false, true);
        }

        public Task<BeamQrResponse> BeamQrCancelAsync(string chargeId)
        {
            return PostAsync<BeamQrResponse>("payment-gateway/beam/qrcode/cancel", new BeamQrChargeRequest { chargeId = chargeId }, false, true);
        }

        public Task<BeamQrResponse> BeamQrRefundAsync(string chargeId, string reason)
        {
            return PostAsync<BeamQrResponse>("payment-gateway/beam/qrcode/refund", new BeamQrRefundRequest { chargeId = chargeId, reason = reason }, false, true);
        }

        public Task<BeamQrResponse> BeamQrRefundInquiryAsync(string refundId)
        {
            return PostAsync<BeamQrResponse>("payment-gateway/beam/qrcode/refund/inquiry", new BeamQrRefundInquiryRequest { refundId = refundId }, false, true);
        }

        public async Task<List<Notice>> LoadNoticeShop()
        {
            try
            {
                // Any failure yields an empty notice list.
                var result = await GetAsync<InfoResponseList<Notice>>($"notice/shop");
                return result.data;
            }
            catch (Exception)
            {
                return new List<Notice>();
            }
        }

        public async Task UpdateNoticeDontShowAgain(string noticeId)
        {
            try
            {
                // Marks a notice with an empty PUT body; every failure is ignored.
                await PutAsync<InfoResponseList<Notice>>($"notice/shop/{noticeId}", new { });
            }
            catch (Exception) { }
        }

        public async Task<GlobalLookupProduct> LoadGlobalLookupProduct(string barcode)
        {
            try
            {
                // The barcode is appended unescaped; any failure returns null.
                var result = await GetAsync<InfoResponse<GlobalLookupProduct>>($"global-lookup/product/barcode/" + barcode);
                return result.data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<RawProductForCreate> LoadRawProductForCreate()
        {
            try
            {
                // Returns null on any failure.
                var result = await GetAsync<InfoResponse<RawProductForCreate>>($"product/for/stock/create");
                return result.data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a product by multipart upload, with one part named product holding JSON from
        /// Utility's serializer rather than the shared Json.NET settings. It never throws: a
        /// non-2xx reply returns the parsed reply with code set, and an exception returns only its
        /// message.
        /// </summary>
        public async Task<InfoResponseList<Product>> CreateProduct(CreateProductForm productForm)
        {
            string jsonResponse;
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (var client = HttpClientFactory.Create(new[] { new CustomDelegatingHandler(_realmManager) }))
                    {
                        using (var form = new MultipartFormDataContent())
                        {
                            var productFormJSON = Utility.Instance.SerializeObject(productForm);
                            form.Add(new StringContent(productFormJSON), "product");
                            var url = optimizedBaseUrl("product/new");
                            var request = new HttpRequestMessage
                            {
                                Method = HttpMethod.Post,
                                RequestUri = new Uri(url),
                                Content = form
                            };

                            // Only the method and path are logged; the form content is not.
                            WriteActivityInfo(Newtonsoft.Json.JsonConvert.SerializeObject(new { method = HttpMethod.Post, uri = "product/new" }) + "\n");

                            using (var response = await client.SendAsync(request, cts.Token))
                            {
                                using (var content = response.Content)
                                {
                                    var result = new InfoResponseList<Product>();
                                    string jsonResponses = await content.ReadAsStringAsync();
                                    jsonResponse = jsonResponses;
                                    // The reply is parsed before the status check so the error
                                    // message in the body is kept in the result.
                                    var temp = await Task.Run(() => JsonConvert.DeserializeObject<InfoResponseList<Product>>(jsonResponse, _serializerSettings));
                                    result = temp;
                                    if (response.IsSuccessStatusCode)
                                    {
                                        return result;
                                    }
                                    else
                                    {
                                        result.code = (int)response.StatusCode;
                                        return result;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("MediaTypeFormatter"))
                {
                    return new InfoResponseList<Product>
                    {
                        message = "ไม่สามารถเชื่อมต่อเซิฟเวอร์ได้ กรุณาลองใหม่อีกครั้ง 1 - 2 นาที"
                    };
                }
                return new InfoResponseList<Product>
                {
                    message = ex.Message
                };
            }
        }

        public async Task UpdateMonitorRestaurant(object info)
        {
            try
            {
                // savelogFile false keeps info out of the activity file. A failure is not
                // rethrown; it is written to that file at error level.
                await PostAsync<object>("monitor-restaurant", info, false, false);
            }
            catch (Exception ex)
            {
                WriteActivityError("Error updating monitor restaurant: " + ex.Message);
            }
        }
    }
}
