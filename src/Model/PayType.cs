namespace solbeto.Model
{
    /// <summary>
    /// The pay_type of a single-segment sale: on credit to a member (0) or cash (1).
    /// </summary>
    public enum PayType
    {
        CreditCustomer = 0,
        Cash = 1
    }
}
