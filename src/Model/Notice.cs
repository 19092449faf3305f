namespace solbeto.Model
{
    public class Notice
    {
    }
}
