/*
 * Sends a refund request for a charge and polls its status until the refund succeeds, fails or is
 * left pending, while avoiding a second refund request for the same charge. Each instance runs one
 * RefundAsync at a time through an interlocked flag, and overlapping calls return Busy. Per-charge
 * state sits in the marker: the refunded flag, the time of the last attempt and the refund id.
 * PendingRefundId holds the current refund id in memory. An already refunded charge returns at
 * once. Otherwise BeamQrLogic decides whether to poll an existing refund, block, or send a new
 * request, which is then polled.
 */
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.Services
{
    public class BeamQrRefundResult
    {
        public BeamQrRefundOutcome Outcome { get; set; }
        public string Code { get; set; }

        /// <summary>
        /// A null code becomes an empty string, so Code is never null.
        /// </summary>
        public BeamQrRefundResult(BeamQrRefundOutcome outcome, string code = null)
        {
            Outcome = outcome;
            Code = code ?? "";
        }
    }

    public class BeamQrRefunder
    {
        /// <summary>
        /// Reason text longer than this is cut to its first 255 characters before sending.
        /// </summary>
        private const int MaxReason = 255;
        /// <summary>
        /// Polling waits only before attempts after the first, so 15 attempts wait 14 × 2000 ms,
        /// about 28 seconds at most.
        /// </summary>
        private const int MaxPolls = 15;
        private const int PollIntervalMs = 2000;

        private readonly IBeamQrApi _repository;
        private readonly BeamQrRefundMarker _marker;
        /// <summary>
        /// Replaceable wait used between polls; it defaults to Task.Delay.
        /// </summary>
        private readonly Func<int, CancellationToken, Task> _delay;
        /// <summary>
        /// 1 while a RefundAsync call is running and 0 otherwise; it is changed only through
        /// Interlocked.
        /// </summary>
        private int _running;

        /// <summary>
        /// Seeded from the constructor, filled from the marker when empty, and cleared once a final
        /// outcome is known.
        /// </summary>
        public string PendingRefundId { get; private set; }
        public bool IsRunning => Volatile.Read(ref _running) == 1;

        public BeamQrRefunder(
            IBeamQrApi repository,
            string initialPendingRefundId = null,
            BeamQrRefundMarker marker = null,
            Func<int, CancellationToken, Task> delay = null)
        {
            _repository = repository;
            _marker = marker ?? BeamQrRefundMarker.Instance;
            _delay = delay ?? ((ms, token) => Task.Delay(ms, token));
            PendingRefundId = initialPendingRefundId;
        }

        public async Task<BeamQrRefundResult> RefundAsync(string chargeId, string reason, CancellationToken cancellationToken = default)
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                return new BeamQrRefundResult(BeamQrRefundOutcome.Busy);
            }

            try
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // A charge the marker already records as refunded succeeds without any API call.
                if (_marker.IsRefunded(chargeId))
                {
                    PendingRefundId = null;
                    return new BeamQrRefundResult(BeamQrRefundOutcome.Succeeded);
                }

                if (string.IsNullOrEmpty(PendingRefundId))
                {
                    PendingRefundId = _marker.RefundIdOf(chargeId);
                }

                // Actions other than the two handled here fall through and send a new refund
                // request.
                switch (BeamQrLogic.DecideRefund(PendingRefundId, _marker.MarkedAt(chargeId), now))
                {
                    case BeamQrLogic.RefundAction.PollExisting:
                        return await PollAsync(PendingRefundId, chargeId, cancellationToken);

                    case BeamQrLogic.RefundAction.BlockedUnknown:
                        Log.Warning("[BeamQR] refund for {ChargeId} blocked: an earlier request has an unknown outcome", chargeId);
                        return new BeamQrRefundResult(BeamQrRefundOutcome.Pending);
                }

                // The attempt time is recorded before sending, so a later call sees this attempt
                // through MarkedAt even if no answer ever arrives.
                _marker.Mark(chargeId, now);

                BeamQrResponse response;
                try
                {
                    var text = reason ?? "";
                    if (text.Length > MaxReason)
                    {
                        text = text.Substring(0, MaxReason);
                    }
                    response = await _repository.BeamQrRefundAsync(chargeId, text);
                }
                catch (Exception ex)
                {
                    // The mark is kept here, because the request may have reached the server.
                    Log.Warning("[BeamQR] refund POST for {ChargeId} gave no usable answer, treating as unknown: {Message}", chargeId, ex.Message);
                    return new BeamQrRefundResult(BeamQrRefundOutcome.Pending);
                }

                var refundId = response != null && response.IsSuccess() && response.data != null
                    ? response.data.refundId
                    : null;

                // With no refund id, the request counts as not made: the mark is cleared so a
                // retry is allowed, and the server message becomes Code, or "" if there was no
                // response.
                if (string.IsNullOrWhiteSpace(refundId))
                {
                    _marker.Clear(chargeId);
                    return new BeamQrRefundResult(BeamQrRefundOutcome.Failed, response != null ? response.message : null);
                }

                // The id is stored in memory and in the marker before polling, so a later call can
                // resume polling if this one ends Pending.
                PendingRefundId = refundId;
                _marker.SetRefundId(chargeId, refundId);

                return await PollAsync(refundId, chargeId, cancellationToken);
            }
            finally
            {
                // Runs on every exit, including exceptions, so the next call is not reported Busy
                // forever.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        private async Task<BeamQrRefundResult> PollAsync(string refundId, string chargeId, CancellationToken ct)
        {
            for (var attempt = 0; attempt < MaxPolls; attempt++)
            {
                try
                {
                    if (attempt > 0)
                    {
                        await _delay(PollIntervalMs, ct);
                    }
                    // Cancellation returns Pending and keeps the mark and refund id, so a later
                    // call can continue.
                    ct.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException)
                {
                    return new BeamQrRefundResult(BeamQrRefundOutcome.Pending);
                }

                BeamQrResponse response = null;
                try
                {
                    response = await _repository.BeamQrRefundInquiryAsync(refundId);
                }
                catch (Exception ex)
                {
                    // A failed inquiry is only logged, and the loop goes on to the next attempt.
                    Log.Warning("[BeamQR] refund inquiry {RefundId} failed (attempt {Attempt}): {Message}", refundId, attempt, ex.Message);
                }

                var data = response != null && response.IsSuccess() ? response.data : null;
                if (data != null && data.status != null)
                {
                    // Statuses that map to neither Succeeded nor Failed keep the loop polling.
                    switch (BeamQrLogic.MapRefundStatus(data.status))
                    {
                        case BeamQrLogic.Outcome.Succeeded:
                            PendingRefundId = null;
                            _marker.SetRefunded(chargeId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                            return new BeamQrRefundResult(BeamQrRefundOutcome.Succeeded);

                        case BeamQrLogic.Outcome.Failed:
                            PendingRefundId = null;
                            _marker.Clear(chargeId);
                            return new BeamQrRefundResult(BeamQrRefundOutcome.Failed, data.failureCode);
                    }
                    response = null;
                }
            }

            // All attempts ended without a final status, so PendingRefundId stays set for a later
            // call.
            return new BeamQrRefundResult(BeamQrRefundOutcome.Pending);
        }
    }
}
