namespace solbeto.Model
{
    public class PrintJobLog
    {
    }
}
