namespace solbeto.Model
{
    public class DevLog
    {
    }
}
