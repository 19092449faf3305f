namespace solbeto.Model
{
    public class ExtraSettings
    {
    }
}
