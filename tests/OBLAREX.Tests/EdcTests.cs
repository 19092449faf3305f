using System.Text;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.EDCLib.Services;
using Xunit;

namespace OBLAREX.Tests
{
    public class EdcTests
    {
        [Fact]
        public void KtcHelper_PacksJsonIntoVerifiableFrame()
        {
            const string json = "{\"a\":\"1\"}";
            byte[] frame = KTCHelper.Instance.PackJson(json);
            // PackJson adds six bytes: 02 at the start, 03 at the end, and four more. A
            // 9-character JSON gives a 15-byte frame, with the JSON starting at index 1.
            Assert.Equal(json.Length + 6, frame.Length);
            Assert.Equal(0x02, frame[0]);
            Assert.Equal(0x03, frame[frame.Length - 1]);
            Assert.Equal(json, Encoding.ASCII.GetString(frame, 1, json.Length));
            Assert.True(KTCHelper.Instance.isVerifyCheckSum(frame));
        }

        [Fact]
        public void KtcHelper_RejectsShortFramesAndFramesWithoutEtx()
        {
            // Four bytes is too short, even though the frame starts with 02 and ends with 03.
            Assert.False(KTCHelper.Instance.isVerifyCheckSum(new byte[] { 2, 0, 0, 3 }));
            byte[] noEtx = KTCHelper.Instance.PackJson("{}");
            // Only the final byte changes, so the check must also require 03 at the end.
            noEtx[noEtx.Length - 1] = 0x04;
            Assert.False(KTCHelper.Instance.isVerifyCheckSum(noEtx));
        }

        [Fact]
        public void BeamBoltDecision_IntentOutcomesInPriorityOrder()
        {
            // A SUCCEEDED charge wins over an EXPIRED intent, and its charge ID is passed through.
            var approved = BeamBoltDecision.DecideIntent("EXPIRED", null, "SUCCEEDED", "ch1", null);
            Assert.Equal(BeamBoltDecision.IntentOutcome.Approved, approved.Outcome);
            Assert.Equal("ch1", approved.ChargeId);
            // "CH_SUCCEEDED" in the second argument approves on its own.
            Assert.Equal(BeamBoltDecision.IntentOutcome.Approved, BeamBoltDecision.DecideIntent(null, "CH_SUCCEEDED", null, null, null).Outcome);
            var declined = BeamBoltDecision.DecideIntent("VOIDED", null, "FAILED", "ch2", "insufficient_funds");
            Assert.Equal(BeamBoltDecision.IntentOutcome.Declined, declined.Outcome);
            Assert.Equal("insufficient_funds", declined.Code);
            // A declined intent carries the failure code but an empty charge ID, not "ch2".
            Assert.Equal("", declined.ChargeId);
            Assert.Equal(BeamBoltDecision.IntentOutcome.Expired, BeamBoltDecision.DecideIntent("EXPIRED", null, null, null, null).Outcome);
            Assert.Equal(BeamBoltDecision.IntentOutcome.Cancelled, BeamBoltDecision.DecideIntent("VOIDED", null, null, null, null).Outcome);
            // Matching is case-sensitive. The lowercase values match nothing and fall to Pending.
            Assert.Equal(BeamBoltDecision.IntentOutcome.Pending, BeamBoltDecision.DecideIntent("expired", null, "succeeded", null, null).Outcome);
        }

        [Fact]
        public void BeamBoltDecision_RefundOutcomesAndSatang()
        {
            Assert.Equal(BeamBoltDecision.RefundOutcome.Succeeded, BeamBoltDecision.DecideRefund("SUCCEEDED", "x").Outcome);
            var failed = BeamBoltDecision.DecideRefund("FAILED", "F9");
            Assert.Equal(BeamBoltDecision.RefundOutcome.Failed, failed.Outcome);
            Assert.Equal("F9", failed.Code);
            Assert.Equal(BeamBoltDecision.RefundOutcome.Pending, BeamBoltDecision.DecideRefund("PROCESSING", "x").Outcome);
            // Halves round away from zero on both signs: 10.005 gives 1001 and -1.005 gives -101.
            Assert.Equal(1001, BeamBoltDecision.Satang(10.005));
            Assert.Equal(-101, BeamBoltDecision.Satang(-1.005));
        }

        [Fact]
        public void BeamChannels_LookUpByTypeAndMethod()
        {
            Assert.Equal("QR_PROMPT_PAY", BeamChannels.FromType("PromptPay").MethodType);
            // Blank and unknown types return null instead of throwing.
            Assert.Null(BeamChannels.FromType(" "));
            Assert.Null(BeamChannels.FromType("cash"));
            Assert.Equal(BeamChannels.TypeCreditDebit, BeamChannels.FromMethod(BeamMethod.Card).Type);
        }

        [Fact]
        public void EdcModelType_WifiModelsUseCombinedQrAndNoKiosk()
        {
            Assert.True(EDCModelType.A80_WIFI.UsesCombinedQRWalletType());
            Assert.False(EDCModelType.A920PRO_WIFI.SupportsKioskMode());
            Assert.True(EDCModelType.BPS_A80.AcceptsAckAsConnectionTest());
            Assert.True(EDCModelType.BPS_A80.ReportsSaleCodeOnVoid());
            Assert.True(EDCModelType.DIGIO_A80.SupportsKioskMode());
            Assert.False(EDCModelType.DIGIO_A80.IsWifi());
        }
    }
}
