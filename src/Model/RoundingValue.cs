namespace solbeto.Model
{
    public class RoundingValue
    {
    }
}
