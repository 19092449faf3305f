/*
 * Asynchronous QR charge operations: generate from a request, then inquire, cancel or refund by
 * charge ID, and inquire a refund by its own refund ID.
 */
using System.Threading.Tasks;
using solbeto.Model;

namespace solbeto.Services
{
    public interface IBeamQrApi
    {
        Task<BeamQrResponse> BeamQrGenerateAsync(BeamQrGenerateRequest request);
        Task<BeamQrResponse> BeamQrInquiryAsync(string chargeId);
        Task<BeamQrResponse> BeamQrCancelAsync(string chargeId);
        Task<BeamQrResponse> BeamQrRefundAsync(string chargeId, string reason);
        Task<BeamQrResponse> BeamQrRefundInquiryAsync(string refundId);
    }
}
