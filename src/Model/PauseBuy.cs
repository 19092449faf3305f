namespace solbeto.Model
{
    public class PauseBuy
    {
    }
}
