/*
 * Outcome and state enums for Beam QR refunds, settlement, checks, abandonment and sessions; none
 * sets explicit values, so each number is the declaration position from 0.
 */
namespace solbeto.Services
{
    public enum BeamQrRefundOutcome { Succeeded, Pending, Failed, Busy }
    public enum BeamQrSettleResult { Paid, NotPaid, Unknown }
    public enum BeamQrCheckResult { Ignored, Paid, NotPaidYet, PaymentFailed, CouldNotAsk }
    public enum BeamQrAbandonResult { Ignored, Closed, SaleCompleted, CouldNotAsk }
    public enum BeamQrSessionState { Idle, Generating, Waiting, Expired, Failed, Paid }
    public enum BeamQrStatusKind { None, CreateFailed, PaymentFailed, AlreadyUsed, MerchantMismatch }
}
