namespace solbeto.Model
{
    public class TablePosition
    {
    }
}
