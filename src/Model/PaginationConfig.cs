namespace solbeto.Model
{
    public class PaginationConfig
    {
    }
}
