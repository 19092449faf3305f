/*
 * Settles a charge whose result is uncertain. It inquires once and returns Paid or NotPaid
 * directly. When BeamQrLogic asks for a cancel, it cancels and then inquires again. InquireAsync
 * and CancelAsync turn any exception into null or false, so SettleAsync never throws from the API
 * calls.
 */
using Serilog;
using System.Threading.Tasks;
using solbeto.Helper;
using solbeto.Model;

namespace solbeto.Services
{
    public static class BeamQrSettler
    {
        public static async Task<BeamQrSettleResult> SettleAsync(IBeamQrApi repository, string chargeId)
        {
            var first = await InquireAsync(repository, chargeId);

            switch (BeamQrLogic.DecideSettle(first, cancelled: false))
            {
                case BeamQrLogic.SettleStep.Paid:
                    return BeamQrSettleResult.Paid;
                case BeamQrLogic.SettleStep.NotPaid:
                    return BeamQrSettleResult.NotPaid;
                case BeamQrLogic.SettleStep.Cancel:
                    break;
                default:
                    return BeamQrSettleResult.Unknown;
            }

            // The result of the cancel is kept but does not stop the fresh inquiry, which decides
            // the final answer.
            var cancelled = await CancelAsync(repository, chargeId);

            var fresh = await InquireAsync(repository, chargeId);
            // A charge still pending after a failed cancel could still be paid, so neither Paid
            // nor NotPaid is claimed.
            if (fresh == BeamQrLogic.Outcome.Pending && !cancelled)
            {
                return BeamQrSettleResult.Unknown;
            }

            // Any step other than Paid or Unknown after the cancel counts as NotPaid.
            switch (BeamQrLogic.DecideSettle(fresh, cancelled: true))
            {
                case BeamQrLogic.SettleStep.Paid:
                    return BeamQrSettleResult.Paid;
                case BeamQrLogic.SettleStep.Unknown:
                    return BeamQrSettleResult.Unknown;
                default:
                    return BeamQrSettleResult.NotPaid;
            }
        }

        public static async Task<BeamQrLogic.Outcome?> InquireAsync(IBeamQrApi repository, string chargeId)
        {
            try
            {
                var response = await repository.BeamQrInquiryAsync(chargeId);
                // A failed response, missing data or missing status all yield null, which means
                // the status is unknown.
                var status = response != null && response.IsSuccess() && response.data != null
                    ? response.data.status
                    : null;
                return status == null ? null : (BeamQrLogic.Outcome?)BeamQrLogic.MapStatus(status);
            }
            catch (System.Exception ex)
            {
                Log.Warning("[BeamQR] inquiry failed for {ChargeId}: {Message}", chargeId, ex.Message);
                return null;
            }
        }

        public static async Task<bool> CancelAsync(IBeamQrApi repository, string chargeId)
        {
            try
            {
                var response = await repository.BeamQrCancelAsync(chargeId);
                // A response that is returned but unsuccessful counts as not cancelled, just like
                // an exception.
                return response != null && response.IsSuccess();
            }
            catch (System.Exception ex)
            {
                Log.Warning("[BeamQR] cancel failed for {ChargeId}: {Message}", chargeId, ex.Message);
                return false;
            }
        }
    }
}
