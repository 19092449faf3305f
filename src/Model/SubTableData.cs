namespace solbeto.Model
{
    public class SubTableData
    {
    }
}
