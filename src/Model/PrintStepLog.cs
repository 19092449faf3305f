namespace solbeto.Model
{
    public class PrintStepLog
    {
    }
}
