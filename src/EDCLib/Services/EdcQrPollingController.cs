using System;
using System.Windows.Threading;
using solbeto.EDCLib.Model;

namespace solbeto.EDCLib.Services
{
    /// <summary>
    /// Drives QR payment polling on a DispatcherTimer. State goes Idle → Polling → Paid, Cancelled
    /// or Stopped. Start works only from Idle, so an instance runs once.
    /// </summary>
    public class EdcQrPollingController
    {
        /// <summary>
        /// Ticks to wait on an unanswered inquiry before resending. With 2 and a 10 s interval, an
        /// IQ left unanswered for about 20 s is sent again.
        /// </summary>
        private const int INQUIRY_STUCK_TICKS = 2;

        private readonly string _expectedUniqueId;
        private readonly Action<string> _log;
        private readonly int _pollIntervalSeconds;
        private readonly int _firstPollDelaySeconds;

        private DispatcherTimer _pollTimer;
        private bool _inquiryInFlight;
        private int _inFlightTicks;
        private bool _firstTickDone;

        public EdcQrPollingState State { get; private set; }

        // Fires on Tick when the VM should issue an IQ inquiry (caller wires this to send IQ)
        public event Action SendInquiryRequested;
        // Fires when transitioning to Cancelled — caller should send CQ
        public event Action SendCancelRequested;

        // Fires on successful payment confirmation
        public event Action<EDCResponse> Paid;
        // Fires after Cancel() completes — consumer handles UI cleanup / navigation back
        public event Action Cancelled;

        public EdcQrPollingController(string expectedUniqueId, Action<string> log, int pollIntervalSeconds = 10, int firstPollDelaySeconds = 30)
        {
            _expectedUniqueId = expectedUniqueId;
            _log = log ?? ((m) => { });
            // Values outside 5..60 seconds fall back to the default rather than being clamped: 0
            // gives 10, and a first delay of 90 gives 30.
            _pollIntervalSeconds = CoerceOrDefault(pollIntervalSeconds, 5, 60, 10);
            _firstPollDelaySeconds = CoerceOrDefault(firstPollDelaySeconds, 5, 60, 30);
            State = EdcQrPollingState.Idle;
        }

        private static int CoerceOrDefault(int value, int min, int max, int fallback)
            => (value >= min && value <= max) ? value : fallback;

        public void Start()
        {
            if (State != EdcQrPollingState.Idle) return;

            State = EdcQrPollingState.Polling;
            _inquiryInFlight = false;
            _inFlightTicks = 0;
            _firstTickDone = false;

            // Ticks run on the dispatcher of the calling thread, so Start must be called from a
            // thread with a running dispatcher, normally the UI thread.
            _pollTimer = new DispatcherTimer(TimeSpan.FromSeconds(_firstPollDelaySeconds), DispatcherPriority.Background, PollTimer_Tick, Dispatcher.CurrentDispatcher);
            _pollTimer.Start();

            _log?.Invoke($"\nEDC QR Poll START => first poll in: {_firstPollDelaySeconds}s, then every {_pollIntervalSeconds}s (overall timeout คุมโดย VM response timeout)");
        }

        private void PollTimer_Tick(object sender, EventArgs e)
        {
            if (State != EdcQrPollingState.Polling) return;

            // The first tick comes after the first-poll delay, and the poll interval applies from
            // then on. With the defaults, polls fall at 30 s, 40 s, 50 s and so on.
            if (!_firstTickDone)
            {
                _firstTickDone = true;
                if (_pollTimer != null && _firstPollDelaySeconds != _pollIntervalSeconds)
                    _pollTimer.Interval = TimeSpan.FromSeconds(_pollIntervalSeconds);
            }

            if (_inquiryInFlight)
            {
                _inFlightTicks++;
                if (_inFlightTicks < INQUIRY_STUCK_TICKS)
                {
                    _log?.Invoke($"EDC QR Poll => inquiry still in-flight, skip tick ({_inFlightTicks})");
                    return;
                }
                _log?.Invoke($"EDC QR Poll => inquiry stuck, force clear in-flight and retry");
            }

            // Resetting the counter gives a resent inquiry another full two ticks.
            _inquiryInFlight = true;
            _inFlightTicks = 0;

            _log?.Invoke("\nEDC QR Poll => send IQ");
            SendInquiryRequested?.Invoke();
        }

        /// <summary>
        /// Called by consumer when a response is delivered during Polling state.
        /// Decision rules:
        ///   (A) responseCode == "00" AND data.unique_id matches expected AND data.approval_code non-empty → Paid
        ///   (B) responseCode == "00" AND data.unique_id matches expected AND data.approval_code empty → keep polling
        ///   (C) responseCode == "00" AND data.unique_id mismatch → ignore, keep polling
        ///   (D) responseCode != "00" → keep polling
        /// </summary>
        public void OnEdcResponse(EDCResponse response)
        {
            if (State != EdcQrPollingState.Polling) return;

            // Any response, even one ignored below, clears the in-flight mark so the next tick
            // sends a new IQ.
            _inquiryInFlight = false;
            _inFlightTicks = 0;

            var rc = response?.responseCode;
            var tc = response?.transactionCode;
            var reference = response?.data?.reference;
            var uniqueId = response?.data?.unique_id;

            _log?.Invoke($"EDC QR Poll => response rc: {rc}, tc: {tc}, reference: {reference}, unique_id: {uniqueId}");

            // A null response reaches here with rc null and counts as pending, so response is
            // non-null inside this branch.
            if (!string.IsNullOrWhiteSpace(rc) && rc.Equals("00"))
            {
                // unique_id matching is skipped when no expected id was given
                if (!string.IsNullOrWhiteSpace(_expectedUniqueId))
                {
                    // Both ids are trimmed, and the comparison is case-sensitive.
                    if (string.IsNullOrWhiteSpace(uniqueId) || !uniqueId.Trim().Equals(_expectedUniqueId.Trim()))
                    {
                        _log?.Invoke($"EDC QR Poll => 00 but unique_id mismatch (expected: {_expectedUniqueId}, got: {uniqueId}) => ignore, keep polling");
                        return;
                    }
                }

                var approvalCode = response.data?.approval_code;
                if (string.IsNullOrWhiteSpace(approvalCode))
                {
                    // approval_code empty → not Paid yet, keep polling
                    _log?.Invoke($"EDC QR Poll => 00 + U1 matched but NO approval_code => ยังไม่จ่าย (QR ready/pending), keep polling");
                    return;
                }

                // State changes and the timer stops before Paid is raised, so a handler that calls
                // back in is ignored.
                State = EdcQrPollingState.Paid;
                StopTimers();

                _log?.Invoke("\nEDC QR Poll => PAID (unique_id + approval_code matched)");
                Paid?.Invoke(response);
                return;
            }

            _log?.Invoke($"EDC QR Poll => pending (rc: {rc})");
        }

        /// <summary>
        /// Treat EDC busy (0x15 NAK) as a skipped tick — retry on next interval rather than Error.
        /// Also clears _inquiryInFlight + _inFlightTicks so a busy inquiry does not make
        /// the next ticks skip as if an inquiry were still outstanding.
        /// </summary>
        public void OnBusy()
        {
            if (State != EdcQrPollingState.Polling) return;
            _inquiryInFlight = false;
            _inFlightTicks = 0;
            _log?.Invoke("EDC QR Poll => EDC busy, retry next tick");
        }

        public void Cancel()
        {
            if (State != EdcQrPollingState.Polling) return;

            // SendCancelRequested fires before Cancelled so the CQ goes out before the consumer
            // cleans up.
            State = EdcQrPollingState.Cancelled;
            StopTimers();

            _log?.Invoke("EDC QR Poll => CANCEL (send CQ)");
            SendCancelRequested?.Invoke();
            Cancelled?.Invoke();
        }

        public void Stop()
        {
            // Stop raises no events and keeps Paid or Cancelled. Only Polling becomes Stopped.
            StopTimers();
            if (State == EdcQrPollingState.Polling)
                State = EdcQrPollingState.Stopped;
        }

        private void StopTimers()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer = null;
            }
        }
    }
}
