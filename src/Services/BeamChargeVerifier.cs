using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Serilog;
using solbeto.Helper;

namespace solbeto.Services
{
    /// <summary>
    /// Looks a Beam charge up with the merchant's own private key and checks who it
    /// belongs to.
    ///
    /// GET /api/v1/charges/{chargeId} with HTTP basic auth (Beam merchant id as username,
    /// private api key as password); the answer is judged by BeamChargeCheckRules.
    ///
    /// The credentials come from the shop's BEAM payment gateway setting and are sent nowhere
    /// except Beam's own API.
    /// </summary>
    public sealed class BeamChargeVerifier : IBeamChargeVerifier
    {
        /// <summary>
        /// Only this host is ever called. The client built below is shared by every instance and
        /// gives up after TimeoutSec seconds.
        /// </summary>
        private const string BaseUrl = "https://api.beamcheckout.com";
        private const int TimeoutSec = 10;

        // A charge read back straight after it was created can answer 404 for a moment,
        // so one cold read must not condemn the QR.
        private const int RetryOn404Ms = 1000;

        private static readonly HttpClient _client;

        static BeamChargeVerifier()
        {
            try
            {
                // OR-ing adds TLS 1.2 to whatever is already enabled instead of replacing it. The
                // setting is process-wide and has to be in place before the first request.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
                // not fatal, the default is used
            }

            _client = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSec) };
        }

        private readonly IShopsRepository _repository;

        public BeamChargeVerifier(IShopsRepository repository)
        {
            _repository = repository;
        }

        private readonly object _credLock = new object();
        private string _cachedMid;
        private string _cachedKey;
        private DateTime _cachedAtUtc;

        private static readonly TimeSpan CredentialsTtl = TimeSpan.FromMinutes(5);

        /// <summary>
        /// This is a hit only when both values are set and were stored less than five minutes ago.
        /// </summary>
        private bool TryGetCachedCredentials(out string mid, out string key)
        {
            lock (_credLock)
            {
                mid = _cachedMid;
                key = _cachedKey;
                return mid != null
                       && key != null
                       && (DateTime.UtcNow - _cachedAtUtc) < CredentialsTtl;
            }
        }

        private void CacheCredentials(string mid, string key)
        {
            lock (_credLock)
            {
                _cachedMid = mid;
                _cachedKey = key;
                _cachedAtUtc = DateTime.UtcNow;
            }
        }

        private void ForgetCredentials()
        {
            lock (_credLock)
            {
                // Clearing the two values is enough, since a cached read needs both to be
                // non-null. The timestamp is left as it is.
                _cachedMid = null;
                _cachedKey = null;
            }
        }

        public async Task<BeamChargeCheck> VerifyAsync(string chargeId, decimal amountBaht)
        {
            try
            {
                string mid;
                string key;
                if (!TryGetCachedCredentials(out mid, out key))
                {
                    var set = await _repository.LoadPaymentGateWaySettingAsync("BEAM", true, false);
                    // A missing setting or data block reads as empty. Trimming makes
                    // whitespace-only values count as missing.
                    mid = set != null && set.data != null ? (set.data.beam_mid ?? "").Trim() : "";
                    key = set != null && set.data != null ? (set.data.beam_token ?? "").Trim() : "";

                    if (mid.Length == 0 || key.Length == 0)
                    {
                        // Without the credentials there is no way to ask, and assuming the
                        // charge belongs to someone is exactly what this refuses to do.
                        return BeamChargeCheck.Unverified("no Beam credentials");
                    }

                    CacheCredentials(mid, key);
                }

                var reply = await GetChargeAsync(mid, key, chargeId);
                // Only the cache is dropped. This reply still goes on to the rules below.
                if (reply.Status == 401 || reply.Status == 403)
                {
                    // the key was rotated or revoked; read afresh on the next ask
                    ForgetCredentials();
                }

                // There is one retry only. A second 404 is handed to the rules as it stands.
                if (reply.Status == 404)
                {
                    await Task.Delay(RetryOn404Ms);
                    reply = await GetChargeAsync(mid, key, chargeId);
                }

                Log.Information("[BeamQR] charge check {ChargeId} merchant {Merchant} => HTTP {Status} {Body}", chargeId, mid, reply.Status, reply.Body);

                var verdict = BeamChargeCheckRules.Evaluate(mid, reply.Status, reply.Body, amountBaht);
                if (verdict.Kind == BeamChargeCheckKind.Mismatch)
                {
                    Log.Error("[BeamQR] charge {ChargeId} does NOT belong to this merchant: {Detail}", chargeId, verdict.Detail);
                }
                else if (verdict.Kind == BeamChargeCheckKind.Verified)
                {
                    Log.Information("[BeamQR] charge {ChargeId} verified for merchant {Merchant} (merchant field in answer: {Present})", chargeId, verdict.MerchantId, verdict.MerchantFieldPresent);
                }
                else
                {
                    Log.Warning("[BeamQR] charge {ChargeId} could not be verified: {Detail}", chargeId, verdict.Detail);
                }

                return verdict;
            }
            catch (Exception ex)
            {
                Log.Warning("[BeamQR] charge check failed for {ChargeId}: {Message}", chargeId, ex.Message);
                // Any exception, HttpClient's timeout included, becomes Unverified and never
                // Mismatch.
                return BeamChargeCheck.Unverified(ex.Message);
            }
        }

        private static async Task<Reply> GetChargeAsync(string merchantId, string apiKey, string chargeId)
        {
            // Escaping keeps a charge id that contains '/' or '?' from changing the path or the
            // query.
            var url = BaseUrl + "/api/v1/charges/" + Uri.EscapeDataString(chargeId);
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Basic auth is base64 of the UTF-8 bytes of "merchantId:apiKey".
                var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(merchantId + ":" + apiKey));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);

                using (var response = await _client.SendAsync(request))
                {
                    // The body is read whatever the status, and non-success codes are not thrown.
                    // The status goes back as a plain int.
                    var body = await response.Content.ReadAsStringAsync();
                    return new Reply { Status = (int)response.StatusCode, Body = body };
                }
            }
        }

        private struct Reply
        {
            public int Status;
            public string Body;
        }
    }
}
