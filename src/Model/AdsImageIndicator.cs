namespace solbeto.Model
{
    /// <summary>
    /// Pairs an ad image position with whether that position is active.
    /// </summary>
    public class AdsImageIndicator
    {
        public int Index { get; set; }
        public bool IsActive { get; set; }
    }
}
