namespace solbeto.Model
{
    public class ColumnSize
    {
    }
}
