namespace solbeto.Model
{
    public class SummaryClockSchedule
    {
    }
}
