namespace solbeto.Model
{
    public class CCTVHistory
    {
    }
}
