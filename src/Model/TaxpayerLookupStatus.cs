namespace solbeto.Model
{
    /// <summary>
    /// Buyer tax-ID validation state.
    /// </summary>
    public enum TaxpayerLookupStatus
    {
        /// <summary>
        /// Idle is first, so a new default value starts as Idle.
        /// </summary>
        Idle,
        Loading,
        Found,
        NotFound,
        Error
    }
}
