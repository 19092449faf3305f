using Newtonsoft.Json.Linq;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Serilog;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace solbeto.EDCLib.Services
{
    /// <summary>
    /// Bridge between OBLAREX and a Beam Bolt+ external payment device.
    ///
    /// OBLAREX calls Beam's REST API with Basic authentication (merchant id + API key),
    /// then polls for the result. All UI-call methods are async so the cashier window
    /// stays responsive while we wait on Beam.
    ///
    /// States:
    ///   IsPaired  = Settings.boltConnectionId non-blank
    ///   IsReady   = Settings.isEnabled and IsPaired
    /// </summary>
    public class BeamBoltService
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so every caller shares one instance and
        /// its poll generation.
        /// </summary>
        private static readonly Lazy<BeamBoltService> lazy = new Lazy<BeamBoltService>(() => new BeamBoltService());
        public static BeamBoltService Instance => lazy.Value;

        /// <summary>
        /// Default Beam API base URL, used when the settings field is blank.
        /// </summary>
        private const string DefaultBaseUrl = "https://api.beamcheckout.com";

        /// <summary>
        /// Prefix of a Bolt+ connection id.
        /// </summary>
        public const string ConnectionIdPrefix = "boltc_";

        /// <summary>
        /// Bolt+'s device model name.
        /// </summary>
        public const string ModelName = "Beam Bolt+";

        /// <summary>
        /// THB, ISO 4217.
        /// </summary>
        private const string Currency = "THB";

        /// <summary>
        /// How long the cashier has to tap the Bolt+, in seconds (Beam's expiryDurationInSec).
        /// </summary>
        private const int ExpiryDurationSec = 90;

        /// <summary>
        /// How often we ask Beam whether the sale or refund has finished.
        /// </summary>
        private const int PollIntervalMs = 3000;

        /// <summary>
        /// Stop polling after this long (5 minutes).
        /// </summary>
        private const int PollDeadlineMs = 300000;

        /// <summary>
        /// Timeout for ONE Beam HTTP call (not the whole polling deadline).
        /// </summary>
        private const int RequestTimeoutSec = 15;

        /// <summary>
        /// Countdown for the Bolt+ waiting screens, in seconds.
        /// </summary>
        public const int UiCountdownSeconds = 310;

        /// <summary>
        /// One reusable client.
        /// Do NOT dispose per call (socket reuse matters for the polling loop).
        /// </summary>
        private static readonly HttpClient _client;

        /// <summary>
        /// Incremented by CancelPolling. An in-flight PollIntentAsync snapshots the value it
        /// started with and silently returns if the field has changed - lets a superseded
        /// sale stop polling without needing to cancel an existing CancellationToken.
        /// </summary>
        private int _pollGeneration;

        static BeamBoltService()
        {
            try
            {
                // "|=" adds TLS 1.2 without removing protocols already allowed. The setting is
                // process-wide. Any failure is swallowed so that the client below is still
                // created.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }
            // The timeout covers one SendAsync, including reading the buffered body. When it
            // fires, the exception is caught in RequestAsync and becomes a TransportError.
            _client = new HttpClient { Timeout = TimeSpan.FromSeconds(RequestTimeoutSec) };
        }

        /// <summary>
        /// Current Beam settings off the active terminal's saved configuration.
        /// Returns an empty ExtraBeamEDCSettings if nothing is saved yet.
        /// </summary>
        private static ExtraBeamEDCSettings Settings
        {
            get
            {
                try
                {
                    var s = Utility.Instance.SolveNorettings;
                    // Settings are re-read on every access, so edits take effect without
                    // restarting. Any failure yields an empty settings object, never null.
                    return s?.ExtraSettingsObj.beamEDCSettings ?? new ExtraBeamEDCSettings();
                }
                catch
                {
                    return new ExtraBeamEDCSettings();
                }
            }
        }

        private static string FirstNonBlank(string preferred, string fallback)
        {
            // A blank or null preferred value gives the fallback unchanged; otherwise the
            // preferred value is trimmed.
            return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred.Trim();
        }

        /// <summary>
        /// The API key is stored protected - unprotect it before HTTP.
        /// </summary>
        public string MerchantId => (Settings.merchantId ?? "").Trim();
        private string ApiKey => SecretProtector.Unprotect(Settings.apiKey).Trim();
        public bool HasCredentials => !string.IsNullOrWhiteSpace(MerchantId) && !string.IsNullOrWhiteSpace(ApiKey);
        private string BaseUrl => FirstNonBlank(Settings.baseUrl, DefaultBaseUrl).TrimEnd('/');

        /// <summary>
        /// The Authorization header - base64("{merchantId}:{apiKey}") after the literal "Basic " prefix.
        /// </summary>
        private static AuthenticationHeaderValue BuildAuthHeader(string merchantId, string apiKey)
        {
            // Example: merchant "m1" and key "k" become "m1:k", which is encoded as "bTE6aw==".
            var raw = merchantId + ":" + apiKey;
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
            return new AuthenticationHeaderValue("Basic", token);
        }

        /// <summary>
        /// Built fresh for each request, so credential changes in settings apply to the next call.
        /// </summary>
        private AuthenticationHeaderValue AuthHeader => BuildAuthHeader(MerchantId, ApiKey);

        // ---- Connection-id persistence (lazy-read each time so settings edits take effect) ----
        
        public string BoltConnectionId => Settings.boltConnectionId ?? "";
        /// <summary>
        /// A whitespace-only id counts as not paired.
        /// </summary>
        public bool IsPaired => !string.IsNullOrWhiteSpace(BoltConnectionId);

        /// <summary>
        /// Enabled in settings and a device is linked.
        /// </summary>
        public bool IsReady => Settings.isEnabled && IsPaired;

        // ---- Shared async sale lock ----
        
        /// <summary>
        /// True while a sale or refund is waiting for Beam's result.
        /// </summary>
        public bool IsTransactionInProgress { get; private set; }

        /// <summary>
        /// The intent id of the sale currently awaiting a decision - what CancelActiveSaleAsync
        /// cancels. Cleared the moment that sale completes, so a stale value never persists
        /// across sales.
        /// </summary>
        public string ActiveIntentId { get; private set; }

        /// <summary>
        /// Supersede the in-flight sale's polling - never cancels the sale on Beam.
        /// </summary>
        public void CancelPolling()
        {
            // Each waiting loop compares its snapshot with this counter after every delay and
            // every HTTP call, and returns null on a mismatch. A superseded loop returns without
            // going through Complete, so the busy flag and active intent are cleared here instead.
            _pollGeneration++;
            IsTransactionInProgress = false;
            ActiveIntentId = "";
        }

        /// <summary>
        /// Cancel the in-flight sale on Beam, and STOP waiting on it locally.
        ///
        /// WHY polling stops too: a POS abort must settle exactly once.
        ///
        /// WHY one GET before giving up: cancel and the cashier's own tap can cross on the
        /// wire. If Beam had ALREADY paid, reporting "cancelled" here would leave money
        /// collected with no sale recorded. One last GET turns that race into a recorded sale.
        /// </summary>
        public async Task<BeamResult> CancelActiveSaleAsync()
        {
            // Snapshot the id before any await, because a sale that finishes meanwhile clears
            // ActiveIntentId through Complete.
            var intentId = ActiveIntentId;
            if (string.IsNullOrWhiteSpace(intentId))
            {
                // A sale still waiting on its create POST has no intent id yet. Bumping the
                // generation makes SaleAsync cancel the intent on Beam once that POST comes back
                // with an id, and then return null.
                CancelPolling();
                return new BeamResult { Approved = false, Code = "CANCELLED",
                    Message = StringExtenstions.Translate("EDCTransactionCancelled") };
            }

            try { Log.Information("[Beam] Cancel requested => intent {IntentId}", intentId); } catch { }

            // Bumping the generation here makes the original SaleAsync return null, so the result
            // returned by this method is the only one that reports this sale. It runs before the
            // PATCH and GET, so the poll loop cannot settle the sale while they are in flight.
            CancelPolling();

            // PATCH /bolt-intents/{id}/cancel. The GET below decides the outcome, not this.
            var cancelResponse = await RequestAsync(new HttpMethod("PATCH"),
                "/api/v1/bolt-intents/" + intentId + "/cancel", null);

            // The read runs whether or not the PATCH succeeded. A null outcome means the intent is
            // still pending or the read failed, and the PATCH result below then decides.
            var outcome = await ReadIntentOutcomeAsync(intentId);

            if (outcome != null && outcome.Approved)
            {
                try { Log.Warning("[Beam] Cancel lost the race - intent {IntentId} was already paid, charge {ChargeId}",
                    intentId, outcome.ChargeId); } catch { }
                return outcome;
            }

            // Beam did not show the sale as paid and the cancel was not confirmed. The intent id
            // is returned with the unknown result so the sale can still be looked up on Beam.
            if (cancelResponse.TransportError != null || !cancelResponse.IsSuccess)
            {
                var detail = cancelResponse.TransportError ?? HttpErrorMessage(cancelResponse.Status, cancelResponse.Body);
                try { Log.Warning("[Beam] Cancel not confirmed => intent {IntentId}: {Detail}", intentId, detail); } catch { }
                var unknown = BeamResult.Unknown(StringExtenstions.Translate("EDCBeamCancelUnconfirmed"));
                unknown.IntentId = intentId;
                return unknown;
            }

            try { Log.Information("[Beam] Cancel confirmed => intent {IntentId}", intentId); } catch { }
            // Reached only when the PATCH returned 2xx and the final read did not show a payment.
            // A declined or expired read also ends here as CANCELLED.
            return new BeamResult { Approved = false, IntentId = intentId, Code = "CANCELLED",
                Message = StringExtenstions.Translate("EDCTransactionCancelled") };
        }

        /// <summary>
        /// One GET of where an intent stands - used to settle a cancel that crossed with a tap.
        /// Returns null for anything that is not yet terminal, or if the read itself failed.
        /// </summary>
        private async Task<BeamResult> ReadIntentOutcomeAsync(string intentId)
        {
            var response = await RequestAsync(HttpMethod.Get, "/api/v1/bolt-intents/" + intentId, null);
            if (response.TransportError != null || !response.IsSuccess) return null;
            var json = ParseJson(response.Body);
            return json == null ? null : HandleIntentJson(json, intentId);
        }

        // ---- Pairing persistence + linking ----
        
        /// <summary>
        /// Loads the active terminal's settings, runs `mutate` against the Bolt+ block, and
        /// persists the result back to SQLite. Centralized because pairing, unpairing,
        /// and sales all need the same load -> mutate -> save dance.
        /// </summary>
        private static async Task SaveSettingsAsync(System.Action<ExtraBeamEDCSettings> mutate)
        {
            // Exceptions are logged and not rethrown, so awaiting this never throws and callers
            // are not told when a save failed.
            try
            {
                var solveNoretting = Utility.Instance.SolveNorettings;
                // With no active terminal settings, mutate never runs and nothing is saved.
                if (solveNoretting == null) return;
                var extra = solveNoretting.ExtraSettingsObj;
                var beam = extra.beamEDCSettings ?? new ExtraBeamEDCSettings();
                mutate(beam);
                extra.beamEDCSettings = beam;
                solveNoretting.ExtraSettingsObj = extra;
                Utility.Instance.SolveNorettings = solveNoretting;
                // Only the extraSettings column is written, taken from solveNoretting after the
                // assignments above.
                await DatabaseServices.SQLiteHelper.Instance.UpdateFields(
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "extraSettings", solveNoretting.extraSettings }
                    });
            }
            catch (Exception e)
            {
                try { Log.Error(e, "[Beam] Failed to persist Beam settings"); } catch { }
            }
        }

        /// <summary>
        /// Pair with Beam using a pairing code + credentials. Beam exchanges the
        /// one-time code for a durable connectionId; we store that id together with
        /// the merchant id and the protected API key.
        ///
        /// POST /bolt-connections
        ///   { pairingCode }   (Authorization: Basic {merchantId}:{apiKey})
        ///
        /// Success response: { id, ... }
        /// </summary>
        public async Task<BeamPairResult> PairAsync(string pairingCode, string merchantId, string apiKey)
        {
            // The code is trimmed and upper-cased, so " ab12 " is sent as "AB12".
            var code = (pairingCode ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(code))
                return new BeamPairResult { Success = false, Message = StringExtenstions.Translate("EDCBeamPairFailed") };
            if (string.IsNullOrWhiteSpace(merchantId) || string.IsNullOrWhiteSpace(apiKey))
                return new BeamPairResult
                {
                    Success = false,
                    Message = StringExtenstions.Translate("EDCBeamCredentialsMissing")
                };

            var body = new JObject { { "pairingCode", code } };
            // Authenticates with the typed credentials. Nothing is stored until Beam returns a
            // connection id.
            var response = await RequestAsync(HttpMethod.Post, "/api/v1/bolt-connections",
                body, BuildAuthHeader(merchantId.Trim(), apiKey.Trim()));

            if (response.TransportError != null)
            {
                return new BeamPairResult { Success = false, Message = response.TransportError };
            }
            if (!response.IsSuccess)
            {
                // 404 reads as a bad pairing code; anything else shows Beam's own message.
                var msg = response.Status == 404
                    ? StringExtenstions.Translate("EDCBeamPairFailed")
                        : HttpErrorMessage(response.Status, response.Body);
                return new BeamPairResult { Success = false, Message = msg };
            }

            // A missing id or a non-JSON body gives "", and pairing fails without saving anything.
            var connectionId = ReadString(response.Body, "id");
            if (string.IsNullOrWhiteSpace(connectionId))
                return new BeamPairResult { Success = false, Message = "Beam pairing response missing connection id" };

            // Persist id + credentials. isEnabled is left alone - the kill-switch and
            // the connection state are independent.
            await SaveSettingsAsync(s => {
                // Trimmed values are stored so later requests send exactly the credentials that
                // paired.
                s.boltConnectionId = connectionId;
                s.merchantId = merchantId.Trim();
                s.apiKey = SecretProtector.Protect(apiKey.Trim());
            });
            try { Log.Information("[Beam] Paired => {ConnectionId}", connectionId); } catch { }
            return new BeamPairResult { Success = true, ConnectionId = connectionId };
        }

        /// <summary>
        /// Disconnect a Bolt+ device.
        ///
        /// With nothing paired this is a no-op success. Otherwise DELETE /bolt-connections/{connectionId}
        /// is attempted, and the local settings are cleared whatever Beam answers.
        /// </summary>
        public async Task<BeamPairResult> UnpairAsync()
        {
            // Capture the id BEFORE the local clear below wipes the settings.
            var connectionId = BoltConnectionId;
            if (string.IsNullOrWhiteSpace(connectionId))
                return new BeamPairResult { Success = true };

            string serverError = null;
            // A 404 counts as already removed on Beam and is not reported as an error.
            var response = await RequestAsync(HttpMethod.Delete, "/api/v1/bolt-connections/" + connectionId, null);
            if (response.TransportError != null) serverError = response.TransportError;
            else if (!response.IsSuccess && response.Status != 404)
                serverError = HttpErrorMessage(response.Status, response.Body);

            // Runs on every path past the guard above, so the device is always unpaired locally,
            // whatever Beam answered.
            await SaveSettingsAsync(s => { s.boltConnectionId = ""; s.merchantId = ""; s.apiKey = ""; });

            // Say plainly when the server refused, instead of reporting a success the device
            // never saw - the caller decides what to tell the cashier.
            if (serverError != null)
            {
                try { Log.Warning("[Beam] Unpaired locally, server declined => {ConnectionId}: {Error}", connectionId, serverError); } catch { }
                return new BeamPairResult { Success = false, Message = serverError };
            }
            try { Log.Information("[Beam] Unpaired => {ConnectionId}", connectionId); } catch { }
            return new BeamPairResult { Success = true };
        }

        /// <summary>
        /// Pairing by a raw connection id is not supported - always returns false.
        /// </summary>
        public async Task<bool> TryPairWithConnectionIdForDebugAsync(string rawId, string merchantId, string apiKey)
        {
            await Task.FromResult(0);
            return false;
        }

        // ---- Sale / Refund (async, polls Beam until a terminal status) ----
        
        /// <summary>
        /// Run a Bolt+ sale and wait for Beam to report a verdict, which arrives when:
        ///   - The cashier taps the Bolt+ device  -> Approved,
        ///   - OR the intent expires (`expiryDurationInSec` elapses with no tap) -> Expired,
        ///   - OR the sale is cancelled or declined.
        ///
        /// `amountBaht` is the POS decimal Baht total; we send integer satang to Beam.
        /// Returns null when the sale was superseded by CancelPolling.
        /// </summary>
        public async Task<BeamResult> SaleAsync(double amountBaht, BeamMethod method, string reference)
        {
            // These guards return before the busy flag is set, so they need no Complete.
            if (IsTransactionInProgress)
                return BeamResult.Fail(StringExtenstions.Translate("EDCBusyAtTheMoment"));
            if (!IsPaired)
                return BeamResult.Fail(StringExtenstions.Translate("EDCBeamNotPaired"));
            if (!HasCredentials)
                return BeamResult.Fail(StringExtenstions.Translate("EDCBeamCredentialsMissing"));
            if (amountBaht <= 0)
                return BeamResult.Fail("invalid amount");

            // Resolve the channel BEFORE flipping the busy lock - an unsupported channel
            // never starts a sale, so it must not leave IsTransactionInProgress stuck.
            var channel = BeamChannels.FromMethod(method);
            // Returning here leaves IsTransactionInProgress untouched.
            if (channel == null) return BeamResult.Fail(StringExtenstions.Translate("EDCChannelNotSupported"));

            // From here on, every exit must either go through Complete or return null after
            // CancelPolling has cleared the flag. Otherwise IsTransactionInProgress stays true and
            // every later sale or refund is refused as busy.
            IsTransactionInProgress = true;
            // Invalidate any prior polling loop (e.g. the previous sale) and snapshot a fresh
            // generation for this one - if CancelPolling bumps the counter while we wait for
            // Beam, the snapshot mismatch makes PollIntentAsync go silent instead of
            // returning a result that was intended for a now-cancelled sale.
            var generation = ++_pollGeneration;

            // Stored before the POST, so the reference is saved even when the create call fails or
            // times out. SaveSettingsAsync already swallows its own errors.
            try { await SaveSettingsAsync(s => { s.lastReferenceId = reference ?? ""; }); } catch { }

            // paymentMethod: { <detailKey>: {}, paymentMethodType }
            var detail = new JObject { { channel.DetailKey, new JObject() }, { "paymentMethodType", channel.MethodType } };

            // Amount goes out in integer satang; for example, 125.50 Baht is sent as 12550.
            var body = new JObject
            {
                { "amount", BeamBoltDecision.Satang(amountBaht) },
                { "boltConnectionId", BoltConnectionId },
                { "currency", Currency },
                { "expiryDurationInSec", ExpiryDurationSec },
                { "internalNote", "OBLAREX Windows" },
                { "paymentMethod", detail },
                { "referenceId", reference ?? "" },
                { "mode", new JObject { { "type", "PAIRING" } } }
            };

            try { Log.Information("[Beam] Sale => method {Method}, amount {Amount}, reference {Reference}, connection {ConnectionId}",
                channel.MethodType, amountBaht, reference, BoltConnectionId); } catch { }

            var createResponse = await RequestAsync(HttpMethod.Post, "/api/v1/bolt-intents", body);
            // Superseded while the request was in flight - the result would be stale. An intent
            // that was created anyway is cancelled on Beam so it cannot be paid.
            if (generation != _pollGeneration)
            {
                var orphanId = createResponse.IsSuccess ? ReadString(createResponse.Body, "id") : "";
                if (!string.IsNullOrWhiteSpace(orphanId))
                    await RequestAsync(new HttpMethod("PATCH"), "/api/v1/bolt-intents/" + orphanId + "/cancel", null);
                return null;
            }

            // Unknown rather than Fail: the intent may exist on Beam even though no response
            // arrived, and no intent id is known to look it up.
            if (createResponse.TransportError != null)
                return Complete(BeamResult.Unknown(createResponse.TransportError));

            if (!createResponse.IsSuccess)
            {
                // A 404 on create means Beam does not know this connection id, so the device has
                // to be paired again.
                if (createResponse.Status == 404)
                {
                    try { Log.Warning("[Beam] Sale rejected: Beam does not know connection id {ConnectionId} - re-pair required", BoltConnectionId); } catch { }
                    return Complete(BeamResult.Fail(StringExtenstions.Translate("EDCBeamConnectionUnknown")));
                }
                var message = HttpErrorMessage(createResponse.Status, createResponse.Body);
                // A 400 mentioning "payment method" means the channel is not enabled for this
                // merchant - name the channel in the cashier's language, then Beam's message.
                if (createResponse.Status == 400 &&
                    message.IndexOf("payment method", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Any language code other than "en" gets the Thai channel name.
                    var en = string.Equals(Utility.Instance.CurrentLanguageCode, "en",
                        StringComparison.OrdinalIgnoreCase);
                    var name = en ? channel.NameEn : channel.NameTh;
                    try { Log.Warning("[Beam] Sale rejected: {Method} is not enabled on this merchant account", channel.MethodType); } catch { }
                    return Complete(BeamResult.Fail(
                        string.Format(StringExtenstions.Translate("EDCBeamChannelNotEnabled"), name) + "\n" + message));
                }
                return Complete(BeamResult.Fail(message));
            }

            // An unparsable body gives null here; ReadString then returns "" and the sale fails as
            // a missing id.
            var json = ParseJson(createResponse.Body);
            var intentId = ReadString(json, "id");
            if (string.IsNullOrWhiteSpace(intentId))
                return Complete(BeamResult.Fail("Beam intent response missing id"));
            // Set only once Beam has returned an id. Before this point CancelActiveSaleAsync has
            // nothing to PATCH.
            ActiveIntentId = intentId;

            // The deadline starts after the create call. With ExpiryDurationSec at 90 and a 300 s
            // deadline, Beam's own expiry verdict normally arrives long before the local timeout.
            var deadline = DateTime.UtcNow.AddMilliseconds(PollDeadlineMs);

            // The intent may already be terminal in this very response.
            var initial = HandleIntentJson(json, intentId);
            if (initial != null) return Complete(initial);

            return await PollIntentAsync(intentId, generation, deadline);
        }

        /// <summary>
        /// Polls GET /bolt-intents/{id} until it reaches a terminal status, the
        /// deadline passes, or generation is superseded (CancelPolling).
        /// Timeout returns "unknown".
        /// </summary>
        private async Task<BeamResult> PollIntentAsync(string intentId, int generation, DateTime deadline)
        {
            while (true)
            {
                // Delay first, so the first GET goes out 3 s after the create. The generation is
                // checked after both the delay and the GET because either await can outlast a
                // CancelPolling.
                await Task.Delay(PollIntervalMs);

                if (generation != _pollGeneration) return null;

                // The deadline is checked before each GET. At 3000 ms per round, 300000 ms allows
                // at most about 100 polls, plus request time.
                if (DateTime.UtcNow > deadline)
                {
                    var timeoutResult = BeamResult.Unknown(StringExtenstions.Translate("EDCBeamResultUnknown"));
                    timeoutResult.IntentId = intentId;
                    return Complete(timeoutResult);
                }

                var response = await RequestAsync(HttpMethod.Get, "/api/v1/bolt-intents/" + intentId, null);
                if (generation != _pollGeneration) return null;

                // Transport errors, non-2xx answers and unparsable bodies are all retried until
                // the deadline. Only a decided intent or a timeout ends the loop.
                if (response.TransportError != null) continue; // keep polling, don't bail on a blip.
                if (!response.IsSuccess) continue;

                var json = ParseJson(response.Body);
                if (json == null) continue;

                var result = HandleIntentJson(json, intentId);
                if (result != null) return Complete(result);
            }
        }

        /// <summary>
        /// Examines an intent payload and returns a terminal result, or null if the
        /// intent isn't done yet and the poller should keep going.
        /// </summary>
        private BeamResult HandleIntentJson(JObject json, string intentId)
        {
            var d = BeamBoltDecision.DecideIntent(
                ReadString(json, "status"), ReadString(json, "result"),
                ReadString(json, "latestChargeStatus"), ReadString(json, "latestChargeId"),
                ReadString(json, "latestChargeFailureCode"));

            switch (d.Outcome)
            {
                case BeamBoltDecision.IntentOutcome.Approved:
                    try { Log.Information("[Beam] Sale approved => intent {IntentId}, charge {ChargeId}", intentId, d.ChargeId); } catch { }
                    return new BeamResult { Approved = true, ChargeId = d.ChargeId, IntentId = intentId };

                case BeamBoltDecision.IntentOutcome.Declined:
                    try { Log.Warning("[Beam] Sale declined => intent {IntentId}, code {Code}", intentId, d.Code); } catch { }
                    return new BeamResult { Approved = false, IntentId = intentId, Code = d.Code,
                        Message = DeclineMessage(d.Code) };

                case BeamBoltDecision.IntentOutcome.Expired:
                    try { Log.Warning("[Beam] Sale expired => intent {IntentId}", intentId); } catch { }
                    return new BeamResult { Approved = false, IntentId = intentId, Code = "EXPIRED",
                        Message = StringExtenstions.Translate("EDCBeamExpired") };

                case BeamBoltDecision.IntentOutcome.Cancelled:
                    try { Log.Warning("[Beam] Sale cancelled => intent {IntentId}", intentId); } catch { }
                    // Beam-side cancellation is reported as VOIDED. CancelActiveSaleAsync uses
                    // CANCELLED, so callers can tell the two apart.
                    return new BeamResult { Approved = false, IntentId = intentId, Code = "VOIDED",
                        Message = StringExtenstions.Translate("EDCTransactionCancelled") };

                default:
                    return null;
            }
        }

        /// <summary>
        /// Initiate a refund of a prior charge by chargeId.
        ///
        /// Beam's POST /refunds is asynchronous: it returns the new refundId, then the
        /// refund progresses PENDING -> SUCCEEDED | FAILED, so we poll until it settles.
        ///
        /// POST /refunds
        ///   { chargeId, reason: "requested_by_customer" }
        /// </summary>
        public async Task<BeamResult> RefundAsync(string chargeId)
        {
            if (IsTransactionInProgress)
                return BeamResult.Fail(StringExtenstions.Translate("EDCBusyAtTheMoment"));
            if (string.IsNullOrWhiteSpace(chargeId))
                return BeamResult.Fail("missing Beam charge id");

            // A refund sets no ActiveIntentId. CancelActiveSaleAsync during a refund therefore
            // only stops this polling and sends nothing to Beam.
            IsTransactionInProgress = true;
            // CancelPolling must be able to stop a Beam refund waiting in limbo too.
            var generation = ++_pollGeneration;

            var body = new JObject
            {
                { "chargeId", chargeId },
                { "reason", "requested_by_customer" }
            };

            try { Log.Information("[Beam] Refund => charge {ChargeId}", chargeId); } catch { }
            var response = await RequestAsync(HttpMethod.Post, "/api/v1/refunds", body);
            // Superseded while the POST was in flight; CancelPolling has already cleared the busy
            // flag.
            if (generation != _pollGeneration) return null;

            if (response.TransportError != null)
            {
                // Unknown rather than Fail: the refund may have been created on Beam even though
                // no response arrived.
                var unknown = BeamResult.Unknown(response.TransportError);
                unknown.ChargeId = chargeId;
                return Complete(unknown);
            }
            if (!response.IsSuccess)
            {
                var fail = BeamResult.Fail(HttpErrorMessage(response.Status, response.Body));
                fail.ChargeId = chargeId;
                return Complete(fail);
            }

            var json = ParseJson(response.Body);
            // The refund id is read from "refundId" first and from "id" when that is absent or
            // blank.
            var refundId = ReadString(json, "refundId");
            if (string.IsNullOrWhiteSpace(refundId))
                refundId = ReadString(json, "id");
            if (string.IsNullOrWhiteSpace(refundId))
            {
                var missing = BeamResult.Fail("Beam refund response missing refundId");
                missing.ChargeId = chargeId;
                return Complete(missing);
            }

            var deadline = DateTime.UtcNow.AddMilliseconds(PollDeadlineMs);
            // The create response may already carry a final status.
            var immediate = HandleRefundJson(json, chargeId, refundId);
            if (immediate != null) return Complete(immediate);

            return await PollRefundAsync(chargeId, refundId, generation, deadline);
        }

        private async Task<BeamResult> PollRefundAsync(string chargeId, string refundId, int generation, DateTime deadline)
        {
            while (true)
            {
                await Task.Delay(PollIntervalMs);

                if (generation != _pollGeneration) return null;

                if (DateTime.UtcNow > deadline)
                {
                    var timeoutResult = BeamResult.Unknown(StringExtenstions.Translate("EDCBeamResultUnknown"));
                    timeoutResult.ChargeId = chargeId;
                    timeoutResult.RefundId = refundId;
                    return Complete(timeoutResult);
                }

                var response = await RequestAsync(HttpMethod.Get, "/api/v1/refunds/" + refundId, null);
                if (generation != _pollGeneration) return null;

                if (response.TransportError != null) continue;
                if (!response.IsSuccess) continue;

                var json = ParseJson(response.Body);
                if (json == null) continue;

                var result = HandleRefundJson(json, chargeId, refundId);
                if (result != null) return Complete(result);
            }
        }

        /// <summary>
        /// Inspect a Beam refund payload. Returns a terminal result, or null if the
        /// refund is still PENDING and the caller should keep polling.
        /// On FAILED, `failureCode` carries a machine-readable reason.
        /// </summary>
        private BeamResult HandleRefundJson(JObject json, string chargeId, string refundId)
        {
            // Any status the decision does not map to Succeeded or Failed returns null and keeps
            // the poller going, not only PENDING.
            var d = BeamBoltDecision.DecideRefund(ReadString(json, "status"), ReadString(json, "failureCode"));
            switch (d.Outcome)
            {
                case BeamBoltDecision.RefundOutcome.Succeeded:
                    try { Log.Information("[Beam] Refund succeeded => refund {RefundId}", refundId); } catch { }
                    return new BeamResult { Approved = true, ChargeId = chargeId, RefundId = refundId };

                case BeamBoltDecision.RefundOutcome.Failed:
                    try { Log.Warning("[Beam] Refund failed => refund {RefundId}, code {Code}", refundId, d.Code); } catch { }
                    return new BeamResult { Approved = false, ChargeId = chargeId, RefundId = refundId,
                        Code = d.Code, Message = DeclineMessage(d.Code) };
            }

            return null; // PENDING - keep polling.
        }

        /// <summary>
        /// Mark the active Beam transaction as done and clear cancel state. Used by
        /// SaleAsync/RefundAsync wrap-ups.
        /// </summary>
        private BeamResult Complete(BeamResult result)
        {
            // This is the only place a finished sale or refund clears the busy flag. Every
            // non-null exit after the flag is set passes through here.
            IsTransactionInProgress = false;
            ActiveIntentId = "";
            return result;
        }

        // ---- Helpers ----

        /// <summary>
        /// The generic decline text, with the raw code appended when there is one.
        /// </summary>
        private static string DeclineMessage(string code)
        {
            var baseMsg = StringExtenstions.Translate("EDCTransactionIsDeclined");
            return string.IsNullOrWhiteSpace(code) ? baseMsg : baseMsg + " (" + code + ")";
        }

        /// <summary>
        /// Tiny helper that pulls a useful message out of an error body without assuming
        /// a specific shape.
        /// </summary>
        private static string HttpErrorMessage(int status, string body)
        {
            // A 401 is reported without reading the body.
            if (status == 401)
                return "Beam credentials rejected (401)";
            var json = ParseJson(body);
            var message = ReadString(json, "message");
            if (string.IsNullOrWhiteSpace(message)) message = ReadString(json, "error");
            // Example: status 400 with {"message":"x"} gives "x (HTTP 400)"; with neither message
            // nor error it gives "Beam API error (HTTP 400)".
            return string.IsNullOrWhiteSpace(message) ? "Beam API error (HTTP " + status + ")" : message + " (HTTP " + status + ")";
        }

        /// <summary>
        /// Captured result of a Beam round-trip - HTTP status, response body and
        /// transport-level error.
        /// </summary>
        private class BeamHttpResponse
        {
            public int Status { get; set; }
            public string Body { get; set; }
            /// <summary>
            /// Set when the request itself failed (timeout, DNS, TLS) - distinguishes "Beam
            /// is unreachable" from "Beam answered with an error".
            /// </summary>
            public string TransportError { get; set; }
            /// <summary>
            /// Only 2xx counts. Status stays 0 when TransportError is set, so IsSuccess is false
            /// there too.
            /// </summary>
            public bool IsSuccess => Status >= 200 && Status <= 299;
        }

        /// <summary>
        /// Submits one request to Beam and returns the raw status + body. Routes every
        /// transport-level exception (timeout, DNS, TLS) into a BeamHttpResponse with
        /// TransportError set, so the caller can degrade gracefully without a try/catch
        /// at every site.
        /// </summary>
        private async Task<BeamHttpResponse> RequestAsync(HttpMethod method, string path, JObject jsonBody, AuthenticationHeaderValue authOverride = null)
        {
            try
            {
                using (var request = new HttpRequestMessage(method, BaseUrl + path))
                {
                    // Pairing authenticates with what the cashier just typed rather than
                    // with settings that may not exist yet.
                    request.Headers.Authorization = authOverride ?? AuthHeader;
                    if (jsonBody != null)
                        request.Content = new StringContent(jsonBody.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

                    using (var response = await _client.SendAsync(request))
                    {
                        var status = (int)response.StatusCode;
                        var body = response.Content == null ? "" : await response.Content.ReadAsStringAsync();
                        // Any non-2xx exchange is worth one log line.
                        if (status < 200 || status > 299)
                        {
                            var preview = body ?? "";
                            // Only the first 500 characters of an error body are logged, followed
                            // by "...".
                            if (preview.Length > 500) preview = preview.Substring(0, 500) + "...";
                            try { Log.Warning("[Beam] {Method} {Path} => HTTP {Status}: {Body}", method.Method, path, status, preview); } catch { }
                        }
                        return new BeamHttpResponse { Status = status, Body = body };
                    }
                }
            }
            catch (Exception ex)
            {
                try { Log.Warning("[Beam] Request failed => {Method} {Path}: {Message}", method.Method, path, ex.Message); } catch { }
                // Timeouts, DNS and TLS failures all end up here and become a TransportError,
                // never an exception thrown to the caller.
                return new BeamHttpResponse { TransportError = "Beam connection failed: " + ex.Message };
            }
        }

        private static JObject ParseJson(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            // A blank body, invalid JSON or a non-object root such as an array all give null.
            try { return JObject.Parse(body); }
            catch { return null; }
        }

        private static string ReadString(JObject json, string key)
        {
            if (json == null) return "";
            var t = json[key];
            // A missing key or an explicit JSON null gives "". Other tokens are turned into text,
            // so the number 12550 reads as "12550".
            return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
        }

        private static string ReadString(string body, string key)
        {
            return ReadString(ParseJson(body), key);
        }
    }
}
