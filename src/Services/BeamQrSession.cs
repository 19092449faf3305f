using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.Services
{
    /// <summary>
    /// One Beam QR screen's state: create a charge, show it, work out when it stops being valid,
    /// and find out whether somebody has paid.
    ///
    /// It owns no UI, so the rules here can be run without standing the real window up.
    /// A closed screen leaves its unpaid charge settled with Beam first.
    /// </summary>
    public sealed class BeamQrSession : IDisposable
    {
        /// <summary>
        /// Both events are raised outside _gate, on whichever thread finished the work.
        /// </summary>
        public event Action Changed;
        public event Action<string> Paid;

        private readonly IBeamQrApi _api;

        /// <summary>
        /// Looks the charge up with the merchant's own private key to tell whether it was made
        /// for this merchant. Left null, no merchant check is made.
        /// </summary>
        private readonly IBeamChargeVerifier _verifier;

        /// <summary>
        /// How long to wait for the merchant check before showing the QR as not verified.
        /// A charge found to belong to another merchant is still refused.
        /// </summary>
        public int VerifyWaitMs = 4000;
        private readonly BeamQrPaidRegistry _registry;
        /// <summary>
        /// nowMs and delay can be replaced so the clock and waits are controllable.
        /// </summary>
        private readonly Func<long> _nowMs;
        private readonly Func<int, CancellationToken, Task> _delay;

        /// <summary>
        /// The generation marks which charge a piece of work still belongs to. A loop that was
        /// still finishing one round when the charge was settled some other way (Cancel vs poll,
        /// poll vs the clock running out) would otherwise go on to act on the next charge.
        /// </summary>
        private int _generation;

        private bool _disposed;
        private bool _paidRaised;
        private bool _isSettlingExpiry;
        private bool _isInquiring;
        private bool _isAbandoning;
        private CancellationTokenSource _loops;

        private long _createdAtMs;
        private string _expiry;

        private readonly object _gate = new object();
        private BeamQrSessionState _state;
        private string _chargeId;
        private string _rawData;
        private string _qrImageBase64;
        private int _secondsRemaining;
        private BeamQrStatusKind _statusKind;
        private string _statusDetail;
        private BeamChargeCheck _merchantCheck;

        public BeamQrSession(
            IBeamQrApi api,
            BeamQrPaidRegistry registry = null,
            Func<long> nowMs = null,
            Func<int, CancellationToken, Task> delay = null,
            IBeamChargeVerifier verifier = null)
        {
            _api = api;
            _verifier = verifier;
            _registry = registry ?? BeamQrPaidRegistry.Instance;
            _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _delay = delay ?? ((ms, token) => Task.Delay(ms, token));
        }

        public BeamQrSessionState State { get { lock (_gate) { return _state; } } }
        public string ChargeId { get { lock (_gate) { return _chargeId; } } }
        public string RawData { get { lock (_gate) { return _rawData; } } }
        public string QrImageBase64 { get { lock (_gate) { return _qrImageBase64; } } }
        public int SecondsRemaining { get { lock (_gate) { return _secondsRemaining; } } }
        public string TimerText { get { return BeamQrLogic.FormatTimer(SecondsRemaining); } }
        public BeamQrStatusKind StatusKind { get { lock (_gate) { return _statusKind; } } }
        public string StatusDetail { get { lock (_gate) { return _statusDetail; } } }

        /// <summary>
        /// The merchant check for the charge on screen. Null when no charge is shown or no
        /// verifier was given.
        /// </summary>
        public BeamChargeCheck MerchantCheck { get { lock (_gate) { return _merchantCheck; } } }

        /// <summary>
        /// Create a charge and start showing it.
        /// </summary>
        public async Task GenerateAsync(decimal amount)
        {
            int gen;
            lock (_gate)
            {
                // Once Paid has been raised, no new charge is made until DiscardPaid.
                if (_disposed || _paidRaised) return;
                StopLoopsLocked();
                // The generation is bumped before anything is awaited, so loops and calls still
                // running for the previous charge see they are stale.
                gen = ++_generation;
                ClearChargeLocked();
                _isInquiring = false;
                _state = BeamQrSessionState.Generating;
            }
            Raise();

            var now = _nowMs();
            // The reference is "QR" plus the clock in ms, e.g. 123456 gives "QR123456". The expiry
            // asked for is 600 s, ten minutes on from now.
            var request = new BeamQrGenerateRequest
            {
                amount = BeamQrLogic.AmountText(amount),
                referenceId = "QR" + now.ToString(CultureInfo.InvariantCulture),
                expiryTime = BeamQrLogic.ExpiryTimeIso(now, 600),
            };

            BeamQrResponse response;
            try
            {
                response = await _api.BeamQrGenerateAsync(request);
            }
            catch (Exception ex)
            {
                Log.Warning("[BeamQR] generate failed: {Message}", ex.Message);
                Fail(gen, BeamQrStatusKind.CreateFailed, ex.Message);
                return;
            }

            // A response that is not a success counts as no data. chargeId may be null here;
            // SilentCancel ignores that.
            var data = response != null && response.IsSuccess() ? response.data : null;
            var chargeId = data != null ? data.chargeId : null;

            if (!IsCurrent(gen))
            {
                // The screen went away while Beam was answering, which means Beam may have just
                // made a live charge nobody will ever pay or close.
                SilentCancel(chargeId);
                return;
            }

            if (data == null || string.IsNullOrWhiteSpace(chargeId)
                || (string.IsNullOrWhiteSpace(data.rawData) && string.IsNullOrWhiteSpace(data.qrImageBase64)))
            {
                Fail(gen, BeamQrStatusKind.CreateFailed, response != null ? response.message : null);
                return;
            }

            if (!string.IsNullOrWhiteSpace(data.rawData))
            {
                Log.Information("[BeamQR] QR payload for {ChargeId}: {Fields}", chargeId, EmvQrParser.Describe(data.rawData));
            }

            // The paid check and the merchant check run side by side. The merchant check is cut
            // off after VerifyWaitMs.
            var inquiry = BeamQrSettler.InquireAsync(_api, chargeId);
            var verification = VerifyChargeAsync(chargeId, amount);
            var first = await inquiry;
            var check = await verification;
            if (!IsCurrent(gen))
            {
                SilentCancel(chargeId);
                return;
            }

            // Only Mismatch refuses the charge. A null check (no verifier) or Unverified still
            // lets it be shown.
            if (check != null && check.Kind == BeamChargeCheckKind.Mismatch)
            {
                // A charge that belongs to another merchant: cancel it and refuse the screen.
                Log.Error("[BeamQR] charge {ChargeId} rejected, merchant check failed: {Detail}", chargeId, check.Detail);
                // A cancel is sent only when the first read was Pending.
                if (first == BeamQrLogic.Outcome.Pending) SilentCancel(chargeId);
                Fail(gen, BeamQrStatusKind.MerchantMismatch, check.Detail);
                return;
            }

            // A charge that will never be paid must not be shown, and a charge whose answer was
            // not read cannot be shown either, since there is nothing to be told once they pay.
            if (first != BeamQrLogic.Outcome.Pending && first != BeamQrLogic.Outcome.Succeeded)
            {
                SilentCancel(chargeId);
                Fail(gen, BeamQrStatusKind.CreateFailed, null);
                return;
            }

            int remaining;
            lock (_gate)
            {
                // The awaits above let the session move on, so this is checked again. -1 stands
                // for "no longer ours", kept apart from 0, which means the charge has expired.
                if (_disposed || gen != _generation)
                {
                    remaining = -1;
                }
                else
                {
                    _chargeId = chargeId;
                    _rawData = data.rawData;
                    _qrImageBase64 = data.qrImageBase64;
                    _expiry = data.expiry;
                    _merchantCheck = check;
                    _createdAtMs = now;
                    // The time left comes from the charge's expiry, with its creation time taken
                    // as the moment before the request.
                    remaining = BeamQrLogic.RemainingSeconds(_expiry, _createdAtMs, _nowMs());
                    _secondsRemaining = remaining;
                    _state = BeamQrSessionState.Waiting;
                }
            }

            if (remaining < 0)
            {
                SilentCancel(chargeId);
                return;
            }
            Raise();

            // The charge was already paid at the first read, so it is submitted straight away and
            // no loops are started.
            if (first == BeamQrLogic.Outcome.Succeeded)
            {
                Submit(gen);
                return;
            }

            // The charge expired during creation, so it is settled now instead of starting a
            // countdown.
            if (remaining <= 0)
            {
                await OnExpiredAsync(gen);
                return;
            }

            StartLoops(gen, withCountdown: true);
        }

        /// <summary>
        /// Ask Beam once, right now, whether the charge on screen has been paid.
        /// </summary>
        public async Task<BeamQrCheckResult> CheckNowAsync()
        {
            int gen;
            string chargeId;
            lock (_gate)
            {
                // The ask is refused while another is in flight or while the screen is not
                // Waiting.
                if (_disposed || _paidRaised || _isInquiring
                    || string.IsNullOrEmpty(_chargeId) || _state != BeamQrSessionState.Waiting)
                {
                    return BeamQrCheckResult.Ignored;
                }

                _isInquiring = true;
                gen = _generation;
                chargeId = _chargeId;
            }

            BeamQrLogic.Outcome? outcome;
            try
            {
                outcome = await BeamQrSettler.InquireAsync(_api, chargeId);
            }
            finally
            {
                // The flag is cleared in finally so that a throwing inquiry cannot stop polling
                // for good.
                lock (_gate) _isInquiring = false;
            }

            // The charge may have been replaced or closed during the await. The answer would then
            // be about the wrong one.
            if (!IsCurrent(gen)) return BeamQrCheckResult.Ignored;
            if (outcome == null) return BeamQrCheckResult.CouldNotAsk;

            switch (outcome.Value)
            {
                case BeamQrLogic.Outcome.Succeeded:
                    return Submit(gen) ? BeamQrCheckResult.Paid : BeamQrCheckResult.Ignored;
                case BeamQrLogic.Outcome.Failed:
                    Fail(gen, BeamQrStatusKind.PaymentFailed, null);
                    return BeamQrCheckResult.PaymentFailed;
                default:
                    return BeamQrCheckResult.NotPaidYet;
            }
        }

        /// <summary>
        /// Close the screen. Before it goes, the charge on it is settled with Beam, so it
        /// either stops being payable or its payment completes the sale.
        /// </summary>
        public async Task<BeamQrAbandonResult> AbandonAsync()
        {
            int gen;
            string chargeId;
            lock (_gate)
            {
                // A second Abandon made while one is settling returns Ignored.
                if (_disposed || _paidRaised || _isAbandoning) return BeamQrAbandonResult.Ignored;
                chargeId = _chargeId;
                gen = _generation;

                if (string.IsNullOrEmpty(chargeId))
                {
                    StopLoopsLocked();
                    _generation++; // so a charge still on its way back from Beam has nowhere to land
                    ClearChargeLocked();
                    _state = BeamQrSessionState.Idle;
                }
                else
                {
                    // The loops keep running during the settle, so a payment arriving meanwhile is
                    // still picked up.
                    _isAbandoning = true;
                }
            }

            if (string.IsNullOrEmpty(chargeId))
            {
                Raise();
                return BeamQrAbandonResult.Closed;
            }

            try
            {
                var settled = await BeamQrSettler.SettleAsync(_api, chargeId);
                switch (settled)
                {
                    case BeamQrSettleResult.Paid:
                        // Somebody paid before the screen could be closed; that payment is real
                        // and the bill has to be closed to match it.
                        return Submit(gen) ? BeamQrAbandonResult.SaleCompleted : BeamQrAbandonResult.Ignored;
                    case BeamQrSettleResult.NotPaid:
                        // Beam no longer honours the QR now, and was not paid while it did.
                        lock (_gate)
                        {
                            // The screen is reset only if nothing else moved on while the settle
                            // was awaited.
                            if (!_disposed && gen == _generation && !_paidRaised)
                            {
                                StopLoopsLocked();
                                _generation++;
                                ClearChargeLocked();
                                _state = BeamQrSessionState.Idle;
                            }
                        }
                        Raise();
                        return BeamQrAbandonResult.Closed;
                    // Beam could not be asked, so the charge stays on screen and the caller can
                    // try again.
                    default:
                        return BeamQrAbandonResult.CouldNotAsk;
                }
            }
            finally
            {
                lock (_gate) _isAbandoning = false;
            }
        }

        private void StartLoops(int gen, bool withCountdown)
        {
            CancellationTokenSource cts;
            lock (_gate)
            {
                if (_disposed || gen != _generation) return;
                StopLoopsLocked();
                // The old token is cancelled before the new one is stored. Each loop also checks
                // gen, so a stale loop stops even if it missed the cancel.
                cts = _loops = new CancellationTokenSource();
            }

            if (withCountdown) _ = RunCountdownAsync(gen, cts.Token);
            _ = RunPollAsync(gen, cts.Token);
        }

        private async Task RunCountdownAsync(int gen, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    int seconds;
                    lock (_gate)
                    {
                        if (_disposed || gen != _generation) return;
                        // The value is worked out from the clock each tick, so a late tick does
                        // not drift the timer.
                        seconds = BeamQrLogic.RemainingSeconds(_expiry, _createdAtMs, _nowMs());
                        _secondsRemaining = seconds;
                    }
                    Raise();

                    if (seconds <= 0)
                    {
                        await OnExpiredAsync(gen);
                        return;
                    }
                    try { await _delay(1000, ct); }
                    catch (OperationCanceledException) { return; }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[BeamQR] countdown loop crashed");
            }
        }

        private async Task RunPollAsync(int gen, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The first ask comes 2 s in, since GenerateAsync has just asked once.
                    try { await _delay(2000, ct); }
                    catch (OperationCanceledException) { return; }

                    string chargeId = null;
                    bool takeLock = false;
                    lock (_gate)
                    {
                        if (_disposed || gen != _generation || _state != BeamQrSessionState.Waiting || _paidRaised) return;
                        // One ask at a time.
                        if (!_isInquiring)
                        {
                            _isInquiring = true;
                            chargeId = _chargeId;
                            takeLock = true;
                        }
                    }
                    // Another ask (CheckNowAsync) is in flight, so this round is skipped instead
                    // of doubling up.
                    if (!takeLock) continue;

                    BeamQrLogic.Outcome? outcome;
                    try { outcome = await BeamQrSettler.InquireAsync(_api, chargeId); }
                    finally { lock (_gate) _isInquiring = false; }

                    if (ct.IsCancellationRequested || !IsCurrent(gen)) return;

                    // A null outcome means Beam could not be asked. Polling carries on.
                    if (outcome != null)
                    {
                        if (outcome.Value == BeamQrLogic.Outcome.Succeeded)
                        {
                            Submit(gen);
                            return;
                        }
                        if (outcome.Value == BeamQrLogic.Outcome.Failed)
                        {
                            Fail(gen, BeamQrStatusKind.PaymentFailed);
                            return;
                        }

                        bool due;
                        // The expiry is also watched here because, after an Unknown settle, the
                        // poll runs without a countdown. _secondsRemaining stays at or below 0, so
                        // the next Pending answer tries the settle again.
                        lock (_gate) { due = _secondsRemaining <= 0; }
                        if (due)
                        {
                            await OnExpiredAsync(gen);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[BeamQR] poll loop crashed");
            }
        }

        private async Task OnExpiredAsync(int gen)
        {
            string chargeId;
            lock (_gate)
            {
                if (_disposed || gen != _generation || _paidRaised || _isSettlingExpiry) return;
                chargeId = _chargeId;
                if (string.IsNullOrEmpty(chargeId)) return;

                // Claimed before anything is awaited, because the countdown loop and the poll
                // loop both get here and neither may begin a settle while the other is in one.
                _isSettlingExpiry = true;
                // This cancels the token of both loops, the one that got here included.
                StopLoopsLocked();
            }

            BeamQrSettleResult result;
            try
            {
                result = await BeamQrSettler.SettleAsync(_api, chargeId);
            }
            finally
            {
                lock (_gate) _isSettlingExpiry = false;
            }

            switch (result)
            {
                case BeamQrSettleResult.Paid:
                    Submit(gen);
                    break;
                case BeamQrSettleResult.NotPaid:
                    bool moved = false;
                    lock (_gate)
                    {
                        if (!_disposed && gen == _generation && !_paidRaised)
                        {
                            ClearChargeLocked();
                            _secondsRemaining = 0;
                            _state = BeamQrSessionState.Expired;
                            moved = true;
                        }
                    }
                    if (moved) Raise();
                    break;
                default:
                    // Beam could not be asked; keep polling without the countdown.
                    if (IsCurrent(gen)) StartLoops(gen, withCountdown: false);
                    break;
            }
        }

        /// <summary>
        /// Marks the charge on screen paid, once, and raises Paid, unless the registry says the
        /// charge already closed a bill.
        /// </summary>
        private bool Submit(int gen)
        {
            string chargeId;
            bool already = false;
            lock (_gate)
            {
                if (_disposed || gen != _generation || _paidRaised || string.IsNullOrEmpty(_chargeId)) return false;
                chargeId = _chargeId;
                StopLoopsLocked();

                // A charge the registry already lists is marked Failed/AlreadyUsed and never
                // raises Paid a second time.
                if (_registry.IsUsed(chargeId))
                {
                    already = true;
                    ClearChargeLocked();
                    _state = BeamQrSessionState.Failed;
                    _statusKind = BeamQrStatusKind.AlreadyUsed;
                    _statusDetail = chargeId;
                }
                else
                {
                    // The flag is set under the lock before any handler runs, so only one of poll,
                    // CheckNow, expiry and Abandon raises Paid.
                    _paidRaised = true;
                    _state = BeamQrSessionState.Paid;
                }
            }
            Raise();

            if (already)
            {
                Log.Error("[BeamQR] charge {ChargeId} reads as PAID but already closed a bill, ignoring it (check Beam for a duplicate payment)", chargeId);
                return false;
            }

            Log.Information("[BeamQR] charge {ChargeId} paid", chargeId);
            // Unlike Changed, an exception thrown by a Paid handler is not caught here.
            var handler = Paid;
            if (handler != null) handler(chargeId);
            return true;
        }

        private void Fail(int gen, BeamQrStatusKind kind, string detail = null)
        {
            lock (_gate)
            {
                // The same commitment as Submit, so the loops cannot touch the next charge.
                if (_disposed || gen != _generation || _paidRaised) return;
                StopLoopsLocked();
                ClearChargeLocked();
                _state = BeamQrSessionState.Failed;
                _statusKind = kind;
                _statusDetail = detail;
            }
            Raise();
        }

        private bool IsCurrent(int gen)
        {
            lock (_gate) return !_disposed && gen == _generation;
        }

        private void ClearChargeLocked()
        {
            _chargeId = null;
            _rawData = null;
            _qrImageBase64 = null;
            _expiry = null;
            _merchantCheck = null;
            _secondsRemaining = 0;
            _statusKind = BeamQrStatusKind.None;
            _statusDetail = null;
        }

        /// <summary>
        /// This must be called with _gate held. Cancelling wakes any loop waiting in _delay.
        /// </summary>
        private void StopLoopsLocked()
        {
            if (_loops != null)
            {
                _loops.Cancel();
                _loops = null;
            }
        }

        /// <summary>
        /// Wait for the merchant check only up to VerifyWaitMs; a check that takes longer, or
        /// throws, counts as not verified.
        /// </summary>
        private async Task<BeamChargeCheck> VerifyChargeAsync(string chargeId, decimal amount)
        {
            // With no verifier the result is null, which GenerateAsync does not treat as a
            // mismatch.
            if (_verifier == null) return null;
            try
            {
                var verify = _verifier.VerifyAsync(chargeId, amount);
                using (var cts = new CancellationTokenSource())
                {
                    var finished = await Task.WhenAny(verify, Task.Delay(VerifyWaitMs, cts.Token));
                    if (finished == verify)
                    {
                        // The timer is cancelled once the check wins, so no delay is left pending.
                        cts.Cancel();
                        return await verify;
                    }
                }

                // Observe a late fault so it does not go unobserved.
                _ = verify.ContinueWith(t => { var _ = t.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                Log.Warning("[BeamQR] merchant check for {ChargeId} took longer than {Ms} ms; showing the QR as not verified", chargeId, VerifyWaitMs);
                return BeamChargeCheck.Unverified("merchant check timed out");
            }
            catch (Exception ex)
            {
                Log.Warning("[BeamQR] merchant check threw for {ChargeId}: {Message}", chargeId, ex.Message);
                return BeamChargeCheck.Unverified(ex.Message);
            }
        }

        private void SilentCancel(string chargeId)
        {
            // There is nothing to cancel when generation produced no id.
            if (string.IsNullOrWhiteSpace(chargeId)) return;
            // Fire and forget: nothing here waits on the result.
            _ = BeamQrSettler.CancelAsync(_api, chargeId);
        }

        private void Raise()
        {
            var handler = Changed;
            if (handler == null) return;
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                // A faulting subscriber must not break the session's own work.
                Log.Error(ex, "[BeamQR] Changed handler threw");
            }
        }

        /// <summary>
        /// Let the QR be made again after a payment had to be thrown away.
        /// </summary>
        public void DiscardPaid()
        {
            lock (_gate)
            {
                // Only a session that raised Paid can be reset this way. Bumping the generation
                // detaches anything still running.
                if (_disposed || !_paidRaised) return;
                _paidRaised = false;
                StopLoopsLocked();
                _generation++;
                ClearChargeLocked();
                _state = BeamQrSessionState.Idle;
            }
            Raise();
        }

        public void Dispose()
        {
            string chargeId;
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                // A paid charge is left alone. Any other charge on screen is settled after the
                // session is marked disposed.
                chargeId = _paidRaised ? null : _chargeId;
                StopLoopsLocked();
            }

            if (!string.IsNullOrEmpty(chargeId))
            {
                _ = SettleAfterDisposeAsync(chargeId);
            }
        }

        /// <summary>
        /// The cashier already has the sale or has walked away, so the result cannot change what is
        /// shown and there is nobody to tell failures to. Still worth leaving in the log, since it is
        /// the only record that a charge was left payable.
        /// </summary>
        private async Task SettleAfterDisposeAsync(string chargeId)
        {
            try
            {
                var result = await BeamQrSettler.SettleAsync(_api, chargeId);
                if (result == BeamQrSettleResult.Paid)
                {
                    Log.Error("[BeamQR] charge {ChargeId} was PAID after the screen closed; no bill was created - check Beam and refund or key the sale by hand", chargeId);
                }
                else if (result == BeamQrSettleResult.Unknown)
                {
                    Log.Error("[BeamQR] charge {ChargeId} could not be settled after the screen closed; it expires on its own within 10 minutes", chargeId);
                }
                // NotPaid: Beam no longer honours the QR.
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[BeamQR] settle after dispose failed for {ChargeId}", chargeId);
            }
        }
    }
}
