namespace solbeto.EDCLib.Model
{
    /// <summary>
    /// Beam card-acquisition sub-menu selection.
    /// </summary>
    public enum BeamMethod
    {
        /// <summary>
        /// Card is zero and is the default selection.
        /// </summary>
        Card,
        QrPromptPay,
        WeChatPay,
        TrueMoney,
        LinePay,
        ShopeePay,
        Alipay,
    }
}
