/*
 * Attaches the access token and device headers to each request it forwards, and keeps the token
 * usable. Before sending, a token stored with under 30 minutes left is exchanged through
 * Utility.Instance.RefreshTokenAsync. After a 401, that exchange is tried once and the request is
 * resent. When no refresh token is stored, the older refresh/token endpoint is called instead,
 * with staff and shop records read from RealmManager. New tokens are written back through
 * SetTokenAsync into Utility.Instance.SolveNorettings, where later requests read them. Each send
 * runs under a linked cancellation source, and its expiry is reported as a TimeoutException rather
 * than a cancellation.
 */
using solbeto.Services;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using solbeto.Extensions;
using solbeto.Model;
using solbeto.Properties;
using solbeto.Services;

namespace solbeto.Helper
{
    public class CustomDelegatingHandler : DelegatingHandler
    {
        private readonly RealmManager _realmManager;
        /// <summary>
        /// Fallback timeout for requests that carry none of their own through GetTimeout. It is
        /// also the HttpClient timeout of the older refresh call, and it is read from settings when
        /// the handler is constructed.
        /// </summary>
        public TimeSpan DefaultTimeout = TimeSpan.FromSeconds(Settings.Default.TimeoutRequest);

        public CustomDelegatingHandler(RealmManager realmManager)
        {
            _realmManager = realmManager;
        }
        /// <summary>
        /// Builds its own HttpClient with the default handler rather than going through this
        /// handler, so the refresh call never re-enters SendAsync. It sends staff and shop together
        /// as the JSON body of a PUT to refresh/token.
        /// </summary>
        private async Task<InfoResponse<object>> RefreshTokenOldAsync(Staff staff, Shop shop)
        {
            try
            {
                using (var cts = new CancellationTokenSource())
                {
                    using (HttpClient client = new HttpClient { })
                    {
                        string apiUrl = Utility.Instance.GetBaseURL();
                        client.BaseAddress = new Uri(apiUrl);
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        string version = Utility.Instance.Version;
                        client.DefaultRequestHeaders.UserAgent.Clear();
                        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBLAREX-Windows", version));

                        client.DefaultRequestHeaders.Add("x-platform", "windows");
                        client.DefaultRequestHeaders.Add("x-device-name", WebUtility.UrlEncode(DeviceInfo.GetDeviceName()));
                        client.DefaultRequestHeaders.Add("x-os-version", DeviceInfo.GetOSVersion());
                        client.DefaultRequestHeaders.Add("x-manufacture", DeviceInfo.GetManufacturer());
                        client.DefaultRequestHeaders.Add("x-app-version", version);
                        client.DefaultRequestHeaders.Add("x-device-id", Utility.Instance.GetClientID());
                        Utility.Instance.AddSessionHeaders(client.DefaultRequestHeaders);
                        client.Timeout = DefaultTimeout;
                        var data = new { staff, shop };
                        using (HttpResponseMessage response = await client.PutAsJsonAsync("refresh/token", data, cts.Token))
                        using (HttpContent content = response.Content)
                        {
                            var result = new InfoResponse<object> { };
                            // The body is read before the status check, so a non-success status
                            // throws an exception carrying the server's message. Token fields are
                            // then taken from this result by the caller.
                            var responseResult = await content.ReadAsAsync<InfoResponse<object>>();
                            result = responseResult;
                            if (!response.IsSuccessStatusCode)
                            {
                                throw new Exception(result.message);
                            }
                            return result;
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Called once before the first send and again before each resend with a new token.
        /// </summary>
        private void ApplyAuthHeaders(HttpRequestMessage request, string accessToken)
        {
            string version = Utility.Instance.Version;
            string osVersion = DeviceInfo.GetOSVersion();
            string manufacturer = DeviceInfo.GetManufacturer();
            string deviceName = DeviceInfo.GetDeviceName();
            string encodedName = WebUtility.UrlEncode(deviceName);

            // Clears first so that a second call replaces the previous access token instead of
            // appending a second value next to it. It also drops any header the caller had put on
            // the request.
            request.Headers.Clear();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Add("x-access-token", accessToken);
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("OBLAREX-Windows", version));
            request.Headers.Add("x-platform", "windows");
            request.Headers.Add("x-device-name", encodedName);
            request.Headers.Add("x-os-version", osVersion);
            request.Headers.Add("x-manufacture", manufacturer);
            request.Headers.Add("x-app-version", version);
            request.Headers.Add("x-device-id", Utility.Instance.GetClientID());
            Utility.Instance.AddSessionHeaders(request.Headers);

            // The request id travels with the request through the GetRequestId extension and is
            // sent only when non-empty.
            string requestId = request.GetRequestId();
            if (!string.IsNullOrEmpty(requestId))
            {
                request.Headers.Add("x-request-id", requestId);
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // cts is null when the timeout is infinite, which is why each send uses cts?.Token ??
            // cancellationToken. One source spans the first send and any resend, so they share one
            // timeout budget.
            using (var cts = GetCancellationTokenSource(request, cancellationToken))
            {
                try
                {
                    var accessToken = Utility.Instance.SolveNorettings.Token;
                    // Proactive: if our access token is already close to expiring, swap the refresh token for a new access token BEFORE this request races to fail with 401.
                    // tokenExpiredAt is a Unix-ms value.
                    var tokenExpiredAt = Utility.Instance.SolveNorettings.TokenExpiredAt;
                    // A stored expiry of zero or less skips the proactive check. For example, an
                    // expiry 20 minutes ahead gives minutesLeft 20, which is below 30, so a
                    // refresh runs first. An expiry already passed gives a negative value and
                    // triggers it too. Requests flagged through GetSkipProactiveRefresh are never
                    // refreshed here.
                    if (tokenExpiredAt > 0)
                    {
                        var expiryUtc = DateTimeOffset.FromUnixTimeMilliseconds(tokenExpiredAt).UtcDateTime;
                        var minutesLeft = (expiryUtc - DateTime.UtcNow).TotalMinutes;
                        if (minutesLeft < 30 && !request.GetSkipProactiveRefresh())
                        {
                            var refreshTokenValue = Utility.Instance.SolveNorettings.RefreshToken;
                            var refreshTokenExpiredAt = Utility.Instance.SolveNorettings.RefreshTokenExpiredAt;
                            // Both early 401 responses are built locally, so the request never
                            // reaches the server.
                            if (refreshTokenExpiredAt <= 0)
                            {
                                // No refresh-token expiry stored: a refresh attempt cannot succeed, so return 401 right away.
                                Serilog.Log.Warning("[RefreshToken] proactive bail: no refresh token expiry stored (RefreshTokenExpiredAt<=0). url={Url}", request.RequestUri);
                                return new HttpResponseMessage(HttpStatusCode.Unauthorized)
                                {
                                    Content = new StringContent("การเชื่อมต่อหมดอายุ กรุณาเข้าสู่ระบบใหม่อีกครั้ง")
                                };
                            }
                            var refreshExpiryUtc = DateTimeOffset.FromUnixTimeMilliseconds(refreshTokenExpiredAt).UtcDateTime;
                            if (refreshExpiryUtc < DateTime.UtcNow)
                            {
                                Serilog.Log.Warning("[RefreshToken] proactive bail: refresh token expired locally {AgoMin:F1} min ago. url={Url}",
                                    (DateTime.UtcNow - refreshExpiryUtc).TotalMinutes, request.RequestUri);
                                return new HttpResponseMessage(HttpStatusCode.Unauthorized)
                                {
                                    Content = new StringContent("การเชื่อมต่อหมดอายุ กรุณาเข้าสู่ระบบใหม่อีกครั้ง")
                                };
                            }
                            Serilog.Log.Information("[RefreshToken] proactive trigger url={Url} token_in_min={TokenMin:F1} rt={RtSnippet}",
                                request.RequestUri, minutesLeft, Utility.TokenTail(refreshTokenValue));
                            // On success the new token is used for this request and is also
                            // stored, with both new expiries, for later requests.
                            var proactive = await Utility.Instance.RefreshTokenAsync(refreshTokenValue);
                            if (proactive.success == 1 && proactive.data != null)
                            {
                                accessToken = proactive.data.token;
                                await Utility.Instance.SetTokenAsync(proactive.data.token, proactive.data.token_expired_at, proactive.data.refresh_token, proactive.data.refresh_token_expired_at);
                            }
                            else
                            {
                                // Don't reach the actual endpoint with a doomed token. Return 401.
                                Serilog.Log.Warning("[RefreshToken] proactive REFRESH-FAILED returning 401 to caller. url={Url} success={Success} message={Message}",
                                    request.RequestUri, proactive.success, proactive.message);
                                return new HttpResponseMessage(HttpStatusCode.Unauthorized)
                                {
                                    Content = new StringContent("ไม่สามารถรีเฟรชโทเค็นได้ กรุณาเข้าสู่ระบบใหม่อีกครั้ง")
                                };
                            }
                        }
                    }

                    // Headers are applied only after any proactive refresh, so the request carries
                    // the latest token.
                    ApplyAuthHeaders(request, accessToken);

                    var response = await base.SendAsync(request, cts?.Token ?? cancellationToken);

                    // Reactive path. The token actually sent is recorded before any refresh
                    // replaces it.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Remember the token this request sent.
                        Utility.Instance.SetLastUnauthorizedToken(accessToken);
                        Serilog.Log.Information("[RefreshToken] 401 token-check captured={Captured} current={Current}",
                            Utility.TokenTail(accessToken), Utility.TokenTail(Utility.Instance.SolveNorettings?.Token));

                        // only attempt the new refresh-token flow when a refresh token was actually stored; otherwise run the legacy refresh-by-token-body path below.
                        var hasRefreshToken = !string.IsNullOrWhiteSpace(Utility.Instance.SolveNorettings.RefreshToken);
                        // Minutes left on the access token when the 401 arrived, used only for
                        // logging. It is 0 when no expiry is stored and negative once the expiry
                        // has passed.
                        var minutesAtReact = tokenExpiredAt <= 0
                            ? 0
                            : (DateTimeOffset.FromUnixTimeMilliseconds(tokenExpiredAt).UtcDateTime - DateTime.UtcNow).TotalMinutes;
                        if (hasRefreshToken)
                        {
                            var refreshTokenValue = Utility.Instance.SolveNorettings.RefreshToken;
                            var refreshTokenExpiredAt = Utility.Instance.SolveNorettings.RefreshTokenExpiredAt;
                            // Unlike the proactive path, a refresh-token expiry of zero or less
                            // counts as unknown here, and the refresh is still attempted.
                            if (refreshTokenExpiredAt > 0 &&
                                DateTimeOffset.FromUnixTimeMilliseconds(refreshTokenExpiredAt).UtcDateTime < DateTime.UtcNow)
                            {
                                Serilog.Log.Warning("[RefreshToken] reactive bail: refresh token expired locally {AgoMin:F1} min ago. url={Url}",
                                    (DateTime.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(refreshTokenExpiredAt).UtcDateTime).TotalMinutes,
                                    request.RequestUri);
                                // Fall through to surface the original 401 to the caller.
                            }
                            else
                            {
                                Serilog.Log.Information("[RefreshToken] reactive trigger url={Url} token_in_min={TokenMin:F1} rt={RtSnippet}",
                                    request.RequestUri, minutesAtReact, Utility.TokenTail(refreshTokenValue));
                                try
                                {
                                    var responseToken = await Utility.Instance.RefreshTokenAsync(refreshTokenValue);
                                    if (responseToken.success == 1 && responseToken.data != null)
                                    {
                                        accessToken = responseToken.data.token;
                                        await Utility.Instance.SetTokenAsync(responseToken.data.token, responseToken.data.token_expired_at, responseToken.data.refresh_token, responseToken.data.refresh_token_expired_at);
                                        // The 401 response is disposed before it is replaced.
                                        // Headers are rebuilt with the new token, and the same
                                        // request object is sent a second time.
                                        response.Dispose();
                                        ApplyAuthHeaders(request, accessToken);
                                        Serilog.Log.Information("[RefreshToken] reactive retry url={Url} new_token={NewSnippet}",
                                            request.RequestUri, Utility.TokenTail(accessToken));
                                        // There is only one resend. If it also returns 401, that
                                        // response goes back to the caller, because a non-blank
                                        // refresh token keeps the legacy branch below from
                                        // running.
                                        response = await base.SendAsync(request, cts?.Token ?? cancellationToken);
                                    }
                                    else
                                    {
                                        Serilog.Log.Warning("[RefreshToken] reactive REFRESH-FAILED url={Url} success={Success} message={Message}",
                                            request.RequestUri, responseToken.success, responseToken.message);
                                    }
                                }
                                catch (Exception refreshEx)
                                {
                                    // Refresh errors are logged and swallowed, so the caller
                                    // receives the original 401 rather than the refresh exception.
                                    Serilog.Log.Warning(refreshEx, "[RefreshToken] reactive EXCEPTION url={Url}", request.RequestUri);
                                }
                            }
                        }
                        else
                        {
                            Serilog.Log.Information("[RefreshToken] 401 no refresh-token, using legacy refresh. url={Url} token_in_min={TokenMin:F1}",
                                request.RequestUri, minutesAtReact);
                        }
                    }

                    // Re-reads RefreshToken rather than using hasRefreshToken. The legacy flow
                    // runs only when no refresh token is stored at this point.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && string.IsNullOrWhiteSpace(Utility.Instance.SolveNorettings.RefreshToken))
                    {
                        var staff = await Task.Run(() => _realmManager.GetStaff());
                        var shop = await Task.Run(() => _realmManager.GetShopSetting());
                        var responseToken = await RefreshTokenOldAsync(staff, shop);
                        // This older response carries token and token_expired_at directly rather
                        // than under data. An empty refresh token with expiry 0 is stored, which
                        // keeps later 401s on this legacy route. If success is not 1, the original
                        // 401 is returned.
                        if (responseToken.success == 1)
                        {
                            await Utility.Instance.SetTokenAsync(responseToken.token, responseToken.token_expired_at, "", 0);
                            ApplyAuthHeaders(request, responseToken.token);
                            response = await base.SendAsync(request, cts?.Token ?? cancellationToken);
                        }
                    }

                    return response;
                }
                catch (OperationCanceledException)
                    when (!cancellationToken.IsCancellationRequested)
                {
                    // A cancellation the caller did not request is treated as the linked source's
                    // timer firing. It is reported as a TimeoutException with the timeout in
                    // seconds, and caller-requested cancellation still propagates as-is.
                    var timeout = request.GetTimeout() ?? DefaultTimeout;
                    throw new TimeoutException(string.Format("หมดเวลาการเชื่อมต่อ {0} วินาที กรุณาลองใหม่อีกครั้ง", timeout.TotalSeconds));
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null for an infinite timeout so no timer is started. Otherwise it returns a
        /// source linked to the caller's token that also cancels on its own. For example, a
        /// per-request timeout of 10 seconds cancels after 10 s even if the caller never cancels.
        /// </summary>
        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            TimeSpan timeout = request.GetTimeout() ?? DefaultTimeout;

            if (timeout == Timeout.InfiniteTimeSpan)
            {
                return null;
            }

            var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            tokenSource.CancelAfter(timeout);

            return tokenSource;
        }
    }
}
