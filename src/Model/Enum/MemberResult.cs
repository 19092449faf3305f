namespace solbeto.Model.Enum
{
    /// <summary>
    /// What the sale numpad's CheckMember found: 0 no member chosen, 1 a member whose card is not
    /// active (status false).
    /// </summary>
    public enum MemberResult
    {
        NoMember = 0,
        MemberCardInvalid = 1
    }
}
