using System;
using System.Globalization;

namespace solbeto.Helper
{
    /// <summary>
    /// Pure decision logic for Beam QR payments and refunds — no UI, no timers, no
    /// network — so every place that maps "what did Beam say" into "what do we tell
    /// the cashier" shares one function.
    /// </summary>
    public static class BeamQrLogic
    {
        /// <summary>A Beam QR is live for 600 seconds (10 minutes).</summary>
        public const int ValidSeconds = 600;

        /// <summary>Interval between charge status polls.</summary>
        public const int PollIntervalMs = 2000;

        /// <summary>Interval between refund status polls.</summary>
        public const int RefundPollIntervalMs = 2000;

        /// <summary>How many refund status polls are made before giving up.</summary>
        public const int RefundPollMax = 15;

        /// <summary>
        /// How long a refund marked as unresolved keeps blocking a new refund post
        /// (10 minutes, the same span as <see cref="ValidSeconds"/>).
        /// </summary>
        public const long RefundUnknownTtlMs = 10 * 60 * 1000;

        /// <summary>
        /// Beam's charge status → outcome. SUCCEEDED is success; FAILED, VOIDED,
        /// EXPIRED, CANCELLED/CANCELED, REJECTED and DECLINED are failures; null,
        /// blank and anything unrecognized mean PENDING.
        /// </summary>
        public static Outcome MapStatus(string status)
        {
            // Null reads as empty. Trimming and upper-casing make " succeeded" and "Succeeded"
            // match the cases below.
            string value = (status ?? "").Trim().ToUpperInvariant();
            if (value == "SUCCEEDED") return Outcome.Succeeded;
            // Both spellings of cancelled are listed, so either one ends the charge as Failed.
            switch (value)
            {
                case "FAILED":
                case "VOIDED":
                case "EXPIRED":
                case "CANCELLED":
                case "CANCELED":
                case "REJECTED":
                case "DECLINED":
                    return Outcome.Failed;
                // Any status not listed here keeps polling instead of ending the dialog. A new
                // terminal status from Beam would therefore show as Pending until the QR expires.
                default:
                    return Outcome.Pending;
            }
        }

        /// <summary>Refund status → outcome: only FAILED ends a refund without success.</summary>
        public static Outcome MapRefundStatus(string status)
        {
            // Unlike charges, only FAILED ends a refund. CANCELLED, EXPIRED and the rest stay
            // Pending until RefundPollMax polls have run.
            string value = (status ?? "").Trim().ToUpperInvariant();
            if (value == "SUCCEEDED") return Outcome.Succeeded;
            if (value == "FAILED") return Outcome.Failed;
            return Outcome.Pending;
        }

        /// <summary>
        /// What closing a charge dialog must do:
        /// <list type="bullet">
        /// <item><description><see cref="SettleStep.Paid"/> — Beam says SUCCEEDED.</description></item>
        /// <item><description><see cref="SettleStep.Cancel"/> — Beam answered PENDING and no cancel
        /// has been sent yet: cancel first.</description></item>
        /// <item><description><see cref="SettleStep.NotPaid"/> — anything else once the status is known.</description></item>
        /// <item><description><see cref="SettleStep.Unknown"/> — the status check itself failed.</description></item>
        /// </list>
        /// </summary>
        public static SettleStep DecideSettle(Outcome? outcome, bool cancelled)
        {
            // Null means the status check failed. It must stay apart from Pending, which means
            // Beam answered but nothing is settled yet.
            if (outcome == null) return SettleStep.Unknown;
            if (outcome == Outcome.Succeeded) return SettleStep.Paid;
            // Once a cancel has been sent, a Pending answer becomes NotPaid rather than another
            // Cancel. This keeps a second cancel from being asked for.
            if (outcome == Outcome.Pending && !cancelled) return SettleStep.Cancel;
            return SettleStep.NotPaid;
        }

        /// <summary>
        /// Whether a refund posts a fresh request or must first resolve one that may
        /// already exist.
        /// <list type="bullet">
        /// <item><description><see cref="RefundAction.PollExisting"/> — a pending refund id exists:
        /// never post a second one, poll its status instead.</description></item>
        /// <item><description><see cref="RefundAction.BlockedUnknown"/> — a refund was marked
        /// unresolved less than <see cref="RefundUnknownTtlMs"/> ago.</description></item>
        /// <item><description><see cref="RefundAction.Post"/> — nothing in flight or unresolved.</description></item>
        /// </list>
        /// </summary>
        public static RefundAction DecideRefund(string pendingRefundId, long? markedAtMs, long nowMs)
        {
            // A known refund id always wins over a marker, so a second refund is never posted
            // while one may still be in flight.
            if (!string.IsNullOrEmpty(pendingRefundId)) return RefundAction.PollExisting;
            if (markedAtMs != null)
            {
                long age = nowMs - markedAtMs.Value;
                // A marker stamped in the future (negative age) does not block. At exactly the ttl
                // (600000 ms) a new post is allowed.
                if (age >= 0 && age < RefundUnknownTtlMs) return RefundAction.BlockedUnknown;
            }
            return RefundAction.Post;
        }

        /// <summary>
        /// The QR's expiry time as "yyyy-MM-dd'T'HH:mm:ss'Z'" in UTC.
        /// </summary>
        public static string ExpiryTimeIso(long nowUnixMs, int validSeconds = ValidSeconds)
        {
            // The cast to long keeps large validSeconds from overflowing int. Example: nowUnixMs 0
            // with the default 600 gives "1970-01-01T00:10:00Z".
            return DateTimeOffset.FromUnixTimeMilliseconds(nowUnixMs + (long)validSeconds * 1000)
                .UtcDateTime
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Remaining validity in seconds: from Beam's expiry time when it can be read,
        /// otherwise from the local creation time; clamped to 0..<see cref="ValidSeconds"/>.
        /// </summary>
        public static int RemainingSeconds(string expiryIso, long createdAtUnixMs, long nowUnixMs)
        {
            long remaining;
            DateTime expiry;
            if (!string.IsNullOrWhiteSpace(expiryIso) && TryParseIso(expiryIso, out expiry))
            {
                // TryParseIso yields a Utc-kind value, which a zero offset accepts. A Local-kind
                // value would make this constructor throw.
                long expiryMs = new DateTimeOffset(expiry, TimeSpan.Zero).ToUnixTimeMilliseconds();
                // Integer division truncates: 1999 ms left shows as 1 s.
                remaining = (expiryMs - nowUnixMs) / 1000;
            }
            else
            {
                // Example: created 90500 ms ago gives 600 - 90 = 510 seconds.
                remaining = ValidSeconds - (nowUnixMs - createdAtUnixMs) / 1000;
            }
            // The clamp also caps a Beam expiry far in the future at ValidSeconds.
            if (remaining < 0) remaining = 0;
            if (remaining > ValidSeconds) remaining = ValidSeconds;
            return (int)remaining;
        }

        /// <summary>
        /// Parses a UTC timestamp with a trailing Z, with or without up to three
        /// fractional-second digits.
        /// </summary>
        private static bool TryParseIso(string iso, out DateTime utc)
        {
            // FFF accepts zero to three fraction digits. Four or more fail both formats, and the
            // caller then falls back to the local creation time.
            return DateTime.TryParseExact(
                iso.Trim(),
                new[] { "yyyy-MM-dd'T'HH:mm:ss.FFF'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out utc);
        }

        /// <summary>The dialog's mm:ss countdown.</summary>
        public static string FormatTimer(int seconds)
        {
            // Minutes are not capped: 125 gives "02:05", 600 gives "10:00", 6000 gives "100:00".
            if (seconds < 0) seconds = 0;
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", seconds / 60, seconds % 60);
        }

        /// <summary>
        /// THB amount for the API — two decimals, invariant culture.
        /// </summary>
        public static string AmountText(decimal amount)
        {
            // AwayFromZero turns 10.005 into "10.01", where banker's rounding would give "10.00".
            return Math.Round(amount, 2, MidpointRounding.AwayFromZero)
                .ToString("0.00", CultureInfo.InvariantCulture);
        }

        public enum Outcome
        {
            Pending,
            Succeeded,
            Failed,
        }

        public enum RefundAction
        {
            Post,
            PollExisting,
            /// <summary>A refund was recently marked unresolved; no new refund may be
            /// posted until the ttl elapses.</summary>
            BlockedUnknown,
        }

        public enum SettleStep
        {
            /// <summary>Beam confirmed the payment.</summary>
            Paid,
            /// <summary>Still pending: cancel first.</summary>
            Cancel,
            /// <summary>Not paid.</summary>
            NotPaid,
            /// <summary>The status check itself failed.</summary>
            Unknown,
        }
    }
}
