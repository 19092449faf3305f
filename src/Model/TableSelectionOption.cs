namespace solbeto.Model
{
    public class TableSelectionOption
    {
    }
}
