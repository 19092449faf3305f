namespace solbeto.Helper
{
    /// <summary>
    /// The steps of the weight deduction dialog: the amount step's confirm, and picking a reason
    /// on the reason step.
    /// </summary>
    public static class WeightDeductionFlow
    {
        public enum ConfirmAction
        {
            ShowError,
            Submit,
            PickReason
        }

        public enum PickAction
        {
            Submit,
            FillAndBackToAmount,
            BackToAmount
        }

        /// <summary>
        /// An invalid deduction shows the error; a valid one submits once a reason is chosen, and
        /// otherwise opens the reason step.
        /// </summary>
        public static ConfirmAction OnConfirm(bool isDeductionValid, bool hasReason)
        {
            if (!isDeductionValid)
            {
                return ConfirmAction.ShowError;
            }
            return hasReason ? ConfirmAction.Submit : ConfirmAction.PickReason;
        }

        /// <summary>
        /// A reason with a default amount fills it in and goes back to the amount step for a
        /// look before confirming; a reason without one submits a valid deduction, and otherwise
        /// goes back to the amount step.
        /// </summary>
        public static PickAction OnPickReason(bool isDeductionValid, bool hasDefaultAmount)
        {
            if (hasDefaultAmount)
            {
                return PickAction.FillAndBackToAmount;
            }
            return isDeductionValid ? PickAction.Submit : PickAction.BackToAmount;
        }
    }
}
