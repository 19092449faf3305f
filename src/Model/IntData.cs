namespace solbeto.Model
{
    public class IntData
    {
    }
}
