namespace solbeto.Model
{
    /// <summary>
    /// The kitchen-display job in progress: the queued sale change being sent, and whether it is
    /// still being handled (the next one waits while active).
    /// </summary>
    public class StatusKitchenPauseSale
    {
        public bool active { get; set; }
        public KitchenPauseSale kitchenPauseSale { get; set; }
    }
}
