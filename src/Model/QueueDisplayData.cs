namespace solbeto.Model
{
    public class QueueDisplayData
    {
    }
}
