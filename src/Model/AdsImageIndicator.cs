namespace solbeto.Model
{
    public class AdsImageIndicator
    {
    }
}
