/*
 * Wallet kinds numbered 1 to 5; value 5 names the ThaiQRPayment and QRCredit combination.
 */
namespace solbeto.EDCLib.Model.Enum
{
    public enum WalletType
    {
        AliPay = 1,
        WeChat = 2,
        ThaiQRPayment = 3,
        QRCredit = 4,
        ThaiQRPaymentAndQRCredit = 5
    }
}
